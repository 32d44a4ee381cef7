/*
 * Reads a ticket issuer XML reply into a runtime version string and a reentrance ticket held as a
 * SecureString. Parse walks the XML with a forward-only reader that ignores DTDs, remembers the
 * most recent element name, and assigns text nodes found under RUNTIME_VERSION or Ticket. An
 * XmlException is logged, and the object filled so far is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;

using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.ticketissuer {
	/// <summary>
	/// Holds the information from the backend systemInfo data.
	/// </summary>
	public class TicketIssuerResponse {
		/// <summary>
		/// Construction of me is 'private'.
		/// </summary>
		private TicketIssuerResponse() {}

		public static TicketIssuerResponse Parse(string xml) {
			String nodeName = null;
			TicketIssuerResponse ret = new TicketIssuerResponse();
			try {
				using (XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml))) {
					xmlReader.DtdProcessing = DtdProcessing.Ignore;
					while (xmlReader.Read()) {
						switch(xmlReader.NodeType) {
							case XmlNodeType.Document: break;

							case XmlNodeType.Element: {
								// nodeName is not cleared at end elements. Text that follows a
								// closing tag is therefore still matched against the last opened
								// element, and a repeated element keeps its last text.
								nodeName = xmlReader.Name;
								break;
							}

							case XmlNodeType.EndElement: break;

							case XmlNodeType.Text: { 
								if (nodeName != null) {
									switch (nodeName) {
										case "RUNTIME_VERSION": 
											ret.RuntimeVersion = xmlReader.Value;
											break;

										case "Ticket":
											ret.ReentranceTicket = xmlReader.Value.AsSecureString();
											break;
									}
								}
								break;
							}
						}
					}
				}
			}
			catch (XmlException xe) {
				Log.LogException(xe, "Failed to parse XML! Server provides invalid ticket issuer data.");
			}
			return ret;
		}

		public String RuntimeVersion  { get; private set; }
		public SecureString ReentranceTicket { get; private set; }
	}
}
