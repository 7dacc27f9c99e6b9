// Stand-in for the host SDK (PriraTor.Connectors.Sdk): a host's list of references to uploaded documents.
using System.Collections.Generic;
using ClientUpload = PriraTor.Connectors.Sdk.Client.Actions.Upload;
using ServiceUpload = PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Hosting
{
	public class DocumentReference
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public string Value { get; set; }

		public string Value2 { get; set; }

		public string Value3 { get; set; }

		/// <summary>
		/// The name of the DocumentReferenceTypes member the connector gave.
		/// </summary>
		public string Type { get; set; }

		public override string ToString()
		{
			return Id + " = " + Value + " (" + Type + ")";
		}
	}

	/// <summary>
	/// The references a connector records for an upload, in order.
	/// </summary>
	public class DocumentReferences : ClientUpload.IDocumentReferenceCollection, ServiceUpload.IDocumentReferenceCollection
	{
		public List<DocumentReference> Items { get; } = new List<DocumentReference>();

		void ClientUpload.IDocumentReferenceCollection.Add(string id, string name, string value, string value2, string value3, ClientUpload.DocumentReferenceTypes type)
		{
			Add(id, name, value, value2, value3, type.ToString());
		}

		void ServiceUpload.IDocumentReferenceCollection.Add(string id, string name, string value, string value2, string value3, ServiceUpload.DocumentReferenceTypes type)
		{
			Add(id, name, value, value2, value3, type.ToString());
		}

		private void Add(string id, string name, string value, string value2, string value3, string type)
		{
			Items.Add(new DocumentReference { Id = id, Name = name, Value = value, Value2 = value2, Value3 = value3, Type = type });
		}
	}
}
