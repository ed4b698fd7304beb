/*
 * Lets callers send either a message entity or raw bytes, and declares the receive callback.
 */
namespace NetComm
{

public interface IUser {
    void SendEty(EtyMessage ety);
    void SendByte(byte[] bytes, string dataType ="");
}

public delegate void OnRecieveMsgHandler(EtyMessage msg);
}
