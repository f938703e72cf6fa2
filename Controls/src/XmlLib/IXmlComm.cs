using System;

namespace XmlLib
{
	/// <summary>
	/// One transport to the server (TCP or HTTP): it connects and takes the announce, then sends
	/// one message and reads its reply at a time.
	/// </summary>
	public interface IXmlComm : IDisposable
	{
		bool IsOpen();

		void SetEncryption(bool enabled);

		void Connect(string remote_host, ref XmlNode announce);

		void Close(bool abort);

		XmlNode WriteAndRead(XmlNode msg, int timeout);
	}
}
