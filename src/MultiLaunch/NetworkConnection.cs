/*
 * Serves one TCP client for the listener. Start runs on its own thread, reports the connection and
 * does a handshake of up to ten ACK exchanges. After that, each message is read asynchronously as
 * a 2-byte code, MSG or REQ, followed by a length-prefixed encrypted string. MSG text is decrypted
 * with the listener's current token and answered with RCV, then ACK or ERR; REQ gets RCV, REQ and
 * the encrypted reply. Any exception closes the connection and removes it from the listener.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace MultiLaunch
{
    public class NetworkConnection
    {
        private readonly NetworkListener _networkListener;
        private readonly TcpClient _tcpClient;
        private readonly NetworkStream _networkStream;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;
        /// <summary>
        /// Two bytes, the size of one Int16 code, so each read fetches one code.
        /// </summary>
        private readonly byte[] _readBuffer;
        private bool _connected;

        public NetworkConnection(NetworkListener networkListener, TcpClient tcpClient)
        {
            _networkListener = networkListener;
            _tcpClient = tcpClient;
            _networkStream = _tcpClient.GetStream();
            _reader = new BinaryReader(_networkStream, Encoding.UTF8);
            _writer = new BinaryWriter(_networkStream, Encoding.UTF8);

            // buffer to read from socket
            _readBuffer = new byte[2];
        }

        public BinaryWriter Writer => _writer;

        public void Start()
        {
            try
            {
                _networkListener.OnClientConnected(_tcpClient.Client.RemoteEndPoint?.ToString());

                var tries = 0;
                // The client must echo ACK; any other Int16 counts as a failed try and ACK is sent
                // again, and ten mismatches close the connection. A client that hangs up makes
                // ReadInt16 throw, which also closes.
                while (tries < 10)
                {
                    _writer.Write(NetworkConstants.ACK);
                    _writer.Flush();
                    if (_reader.ReadInt16() == NetworkConstants.ACK)
                    {
                        break;
                    }

                    tries++;
                }

                if (tries >= 10)
                {
                    Close();
                    return;
                }

                _connected = true;

                // read from client
                _networkStream.BeginRead(_readBuffer, 0, _readBuffer.Length, ReadCallback, this);
            }
            catch (Exception)
            {
                Close();
            }
        }

        /// <summary>
        /// Repeated calls only repeat these steps: removal from the listener does nothing once the
        /// entry is gone, and close errors are swallowed.
        /// </summary>
        public void Close()
        {
            try
            {
                _connected = false;
                _networkListener.OnConnectionClosed(this);
                _reader?.Close();
                _writer?.Close();
                _networkStream?.Close();
                _tcpClient?.Close();
            }
            catch (Exception)
            {
            }
        }

        private void ReadCallback(IAsyncResult asyncResult)
        {
            var crypt = new Crypt();
            int bytesRead;
            try
            {
                // A failed EndRead is treated as zero bytes read.
                bytesRead = _networkStream.EndRead(asyncResult);
            }
            catch
            {
                bytesRead = 0;
            }

            var connected = _tcpClient.IsConnected();
            // Zero bytes on a still-connected socket is not a close: code becomes 0 below and
            // reading resumes.
            if (bytesRead == 0 && !connected)
            {
                Close();
                return;
            }

            try
            {
                // A code split over two reads gets its second byte here.
                if (bytesRead == 1)
                {
                    bytesRead += _networkStream.Read(_readBuffer, 1, 1);
                }

                // Anything but exactly two bytes gives code 0, which matches no case, so the loop
                // just reads again.
                var code = bytesRead == 2 ? BitConverter.ToInt16(_readBuffer, 0) : (short)0;
                switch (code)
                {
                    case NetworkConstants.MSG:
                        {
                            // read message from client
                            var encryptedMessage = _reader.ReadString();
                            // ReadString expects a 7-bit-encoded length and then UTF-8 bytes, as
                            // BinaryWriter.Write(string) produces; an undecryptable string yields
                            // an empty message.
                            var message = crypt.DecryptString(encryptedMessage, _networkListener.Token);
                            // RCV goes out before the handlers run, and ACK or ERR after, since
                            // the program start happens synchronously inside OnMessageReceived.
                            _writer.Write(NetworkConstants.RCV);
                            if (_networkListener.OnMessageReceived(_tcpClient.Client.RemoteEndPoint?.ToString(), message))
                            {
                                // Done
                                _writer.Write(NetworkConstants.ACK);
                            }
                            else
                            {
                                // Unknown (or invalid) message
                                _writer.Write(NetworkConstants.ERR);
                            }

                            _writer.Flush();
                            break;
                        }

                    case NetworkConstants.REQ:
                        {
                            // read request from client
                            var encryptedRequest = _reader.ReadString();
                            var request = crypt.DecryptString(encryptedRequest, _networkListener.Token);
                            if (string.IsNullOrWhiteSpace(request))
                            {
                                // Unlike MSG, an empty decryption gets ERR alone, with no RCV.
                                _writer.Write(NetworkConstants.ERR);
                                break;
                            }

                            _writer.Write(NetworkConstants.RCV);
                            var reply = _networkListener.OnRequestReceived(_tcpClient.Client.RemoteEndPoint?.ToString(), request);
                            // Done, now handle reply
                            _writer.Write(NetworkConstants.REQ);
                            // The reply is encrypted with the current token and new salts, so the
                            // client decrypts it the same way it encrypted the request.
                            _writer.Write(crypt.EncryptString(reply, _networkListener.Token));
                            _writer.Flush();
                            break;
                        }
                }

                // More reads
                _networkStream.BeginRead(_readBuffer, 0, _readBuffer.Length, ReadCallback, this);
            }
            catch (Exception)
            {
                // The client hung up or sent a cut-off message
                Close();
            }
        }
    }
}
