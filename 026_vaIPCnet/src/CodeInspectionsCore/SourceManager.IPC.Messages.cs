/*
 * Defines the request messages for the SourceManager class of the CI service. Each one is a data
 * contract deriving from InvokeMessage, so it can be serialized and routed by class and method
 * name. Nested ReturnValue types extend Reply to carry a result back to the caller.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
	[vaIPCnet.Service("CI")]
	[vaIPCnet.Class("SourceManager")]
	[vaIPCnet.ServerAttribute("VaCodeInspectionsServer.exe")]
	[vaIPCnet.QuickCall]
	public static class SourceManager
	{
		[DataContract]
		public class Initialize : vaIPCnet.InvokeMessage
		{
			/// <summary>
			/// Reply to Initialize, which carries a version string back to the caller.
			/// </summary>
			[DataContract]
			public class ReturnValue : vaIPCnet.Reply
			{
				[DataMember]
				public string version;
			}

			/// <summary>
			/// Under data-contract serialization only fields marked DataMember are carried, so an
			/// unmarked field added to any message here would not reach the other process.
			/// </summary>
			[DataMember]
			public string tempDir;

			[DataMember]
			public bool ShowDebugTabs;

			[DataMember]
			public bool ConfirmEachParse;
		}

		[DataContract]
		public class GetAvailableCheckers : vaIPCnet.InvokeMessage
		{
			[DataContract]
			public class ReturnValue : vaIPCnet.Reply
			{
				[DataMember]
				public List<CheckerInfo> checkers;
			}
		}

		[DataContract]
		public class Shutdown : vaIPCnet.InvokeMessage
		{
		}

		[DataContract]
		public class ClearCaches : vaIPCnet.InvokeMessage
		{
		}

		[DataContract]
		public class EnableLogging : vaIPCnet.InvokeMessage
		{
			[DataMember]
			public bool enable;
		}

		[DataContract]
		public class MapFilesContents : vaIPCnet.InvokeMessage
		{
			/// <summary>
			/// Sent together with flush_rest in one message, so both settings always arrive as a
			/// pair.
			/// </summary>
			[DataMember]
			public Dictionary<string, string> files;

			[DataMember]
			public bool flush_rest;
		}

		[DataContract]
		public class SetCheckerFilter : vaIPCnet.InvokeMessage
		{
			[DataMember]
			public string checkFilter;

			[DataMember]
			public string warningFilter;
		}

		[DataContract]
		public class SetCheckerOption : vaIPCnet.InvokeMessage
		{
			[DataMember]
			public string option;

			[DataMember]
			public string value;
		}

		/// <summary>
		/// Names a single file by path, where MapFilesContents carries a whole dictionary.
		/// </summary>
		[DataContract]
		public class UnmapFileContents : vaIPCnet.InvokeMessage
		{
			[DataMember]
			public string filePath;
		}
	}
}
