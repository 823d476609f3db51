/*
 * Holds a fixed project identifier both as text and as a Guid parsed from that text.
 */
using System;

namespace DradaVia.SourceLinks
{
  internal static class AssemblyIdentity
  {
    public const string ProjectIdText = "99A217B3-7A46-4FEF-9C4D-9359EFB0C703";

    public static readonly Guid ProjectIdGuid =
      new Guid(AssemblyIdentity.ProjectIdText);
  }
}
