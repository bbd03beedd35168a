/*
 * Carries a snapshot of a download to clients: its state, the bytes transferred and the total
 * bytes. It converts itself to and from XML by hand. WriteXml emits one DownloadState element with
 * the attributes state, trnsf and total. ReadXml parses those same attribute names with Enum.Parse
 * and ulong.Parse, so the names and formats in the two methods must stay in step. The
 * parameterless constructor exists for the serializer, which fills the private setters only
 * through ReadXml.
 */
using System;
using System.Xml.Serialization;

namespace Torritix.Updater.WindowsService
{
	/// <summary>
	/// This class will be returned to client when client request download state.
	/// </summary>
	public class DownloadState : IXmlSerializable
	{
		/// <summary>
		/// The current download state
		/// </summary>
		public DownloadManagerImpl.GenericDownloadState State { get; private set; }
		/// <summary>
		/// The total bytes transferred
		/// </summary>
		public UInt64 BytesTransferred { get; private set; }
		/// <summary>
		/// The total bytes to be transferred for this job
		/// </summary>
		public UInt64 BytesTotal { get; private set; }

		/// <summary>
		/// Constructor, for deserialize purpose only.
		/// </summary>
		public DownloadState() { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="state">Download state</param>
		/// <param name="bytesTransferred">Bytes transferred</param>
		/// <param name="bytesTotal">Total bytes</param>
		public DownloadState(DownloadManagerImpl.GenericDownloadState state, UInt64 bytesTransferred, UInt64 bytesTotal)
		{
			// Values are stored as given, and nothing checks that bytesTransferred does not exceed
			// bytesTotal.
			State = state;
			BytesTransferred = bytesTransferred;
			BytesTotal = bytesTotal;
		}

		/// <summary>
		/// For implementation of IXmlSerializable.
		/// </summary>
		/// <returns>Null.</returns>
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// For implementation for IXmlSerializable.
		/// </summary>
		/// <param name="reader">Xml reader.</param>
		public void ReadXml(System.Xml.XmlReader reader)
		{
			// Any exception from reading or parsing reaches the caller.
			// When Read returns false, nothing is parsed and all three properties keep their
			// defaults.
			if (reader.Read())
			{
				State = (DownloadManagerImpl.GenericDownloadState)Enum.Parse(typeof(DownloadManagerImpl.GenericDownloadState), reader.GetAttribute("state"));
				BytesTransferred = ulong.Parse(reader.GetAttribute("trnsf"));
				BytesTotal = ulong.Parse(reader.GetAttribute("total"));
				reader.ReadStartElement("DownloadState");
				reader.ReadEndElement();
			}
		}
		/// <summary>
		/// For implementation for IXmlSerializable.
		/// </summary>
		/// <param name="writer">Xml writer</param>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("DownloadState");
			// The enum is written by name, which is the form Enum.Parse in ReadXml reads back.
			writer.WriteAttributeString("state", State.ToString());
			writer.WriteAttributeString("trnsf", BytesTransferred.ToString());
			writer.WriteAttributeString("total", BytesTotal.ToString());
			writer.WriteEndElement();
		}
	}
}
