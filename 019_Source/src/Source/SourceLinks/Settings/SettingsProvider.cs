/*
 * Writes LinkSettings as text instead of persisting them, appending "key = 'value'" entries to a
 * caller-supplied StringBuilder. The object is its own writer. It offers no reader, and Remove
 * only logs.
 */
using System;

namespace DradaVia.SourceLinks
{
    internal class LinkSettingsTextWriter : ISettingsSource<LinkSettings>, ISettingsWriter<LinkSettings>, IDisposable
    {
        private readonly System.Text.StringBuilder _builder;
        private readonly string _separator;
        
        public int Priority => int.MaxValue;

        public LinkSettingsTextWriter(System.Text.StringBuilder builder, string separator = "\r\n")
        {
            _builder = builder;
            _separator = separator;
        }

        public void Dispose()
        {
        }

        public bool WriteValue<T>(LinkSettings key, T value)
        {
            // The separator is added only when the builder already has content, so two writes to
            // an empty builder give "A = '1'" then separator then "B = '2'", with no leading
            // separator.
            if (_builder.Length > 0)
            {
                _builder.Append(_separator);
            }
            _builder.Append(string.Format("{0} = '{1}'", key, value));
            return true;
        }

        public ISettingsReader<LinkSettings> CreateReader()
        {
            return null;
        }

        public ISettingsWriter<LinkSettings> CreateWriter()
        {
            return this;
        }

        public void Remove()
        {
            AstHost.Log("ASTLinkSettingSource 'Remove' called.", false);
        }
    }
}
