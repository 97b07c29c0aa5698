/*
 * Shared test plumbing for driving the launchers. Client opens a TCP connection to the launcher on
 * the loopback port and completes a two-way 16-bit handshake. It then writes encrypted,
 * length-prefixed strings and reads Int16 replies. Files makes unique temporary home folders and
 * writes and reads the launcher's JSON settings, with the token encrypted under Crypt's fixed
 * password. It also polls conditions with a ten-second limit, marks shell scripts executable and
 * builds binary shortcut files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using MultiLaunch;
using Xunit;

// Port 30582 is fixed in the code, so tests that start a launcher run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiLaunch.Tests
{
    /// <summary>
    /// A remote client speaking NetworkConnection's protocol on 127.0.0.1.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly TcpClient _tcpClient = new TcpClient();
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;

        public Client()
        {
            // Retries while the launcher may still be starting. Attempts with tries 0 to 99 are
            // caught and each is followed by a 100 ms sleep. On the 101st attempt the exception
            // filter fails, so the SocketException escapes after about ten seconds.
            for (var tries = 0; !_tcpClient.Connected; tries++)
            {
                try
                {
                    _tcpClient.Connect("127.0.0.1", 30582);
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }

            var stream = _tcpClient.GetStream();
            // A ten-second read timeout makes a missing reply fail the test instead of blocking it
            // forever.
            stream.ReadTimeout = 10000;
            _reader = new BinaryReader(stream);
            _writer = new BinaryWriter(stream);
            // Handshake: the launcher speaks first with this 16-bit value, and the client echoes
            // the same value back before sending any message.
            Assert.Equal(9222, _reader.ReadInt16());
            _writer.Write((short)9222);
        }

        /// <summary>
        /// Writes the code as an Int16, then the text encrypted with the token as a BinaryWriter
        /// string (length prefix, then bytes). It then reads exactly the given number of Int16
        /// replies in order; ToArray forces the reads before returning.
        /// </summary>
        public short[] Send(short code, string text, string token, int replies)
        {
            _writer.Write(code);
            _writer.Write(new Crypt().EncryptString(text, token));
            return Enumerable.Range(0, replies).Select(_ => _reader.ReadInt16()).ToArray();
        }

        /// <summary>
        /// Sends a code and the length of a string that never comes, then hangs up.
        /// </summary>
        public void SendCutOff(short code)
        {
            _writer.Write(code);
            // BinaryReader.ReadString takes a single byte below 128 as the whole length prefix. So
            // the launcher expects 100 more bytes at the moment the socket closes.
            _writer.Write((byte)100);
            _tcpClient.Close();
        }

        /// <summary>
        /// Reads one length-prefixed string from the launcher and decrypts it with the same token.
        /// </summary>
        public string Reply(string token) => new Crypt().DecryptString(_reader.ReadString(), token);

        public void Dispose() => _tcpClient.Close();

        /// <summary>
        /// Returns true when a connection to the port is accepted. The probe connection is closed
        /// on return by the using declaration.
        /// </summary>
        public static bool Listening()
        {
            using var probe = new TcpClient();
            try
            {
                probe.Connect("127.0.0.1", 30582);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    internal static class Files
    {
        public static string TempDir()
        {
            // The GUID in N format gives each call a folder of its own. The folders are never
            // removed afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "MultiLaunchTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A settings file as the launchers save it, its token encrypted for this machine.
        /// </summary>
        public static string Settings(string token, params Executable[] programs)
        {
            var crypt = new Crypt();
            // Only Token and Executables are set, so the other LauncherSettings members keep their
            // defaults until the launcher saves the file itself.
            return JsonSerializer.Serialize(new LauncherSettings
            {
                Token = crypt.EncryptString(token, crypt.FixedPassword()),
                Executables = programs.ToList()
            });
        }

        /// <summary>
        /// Reads the file the launcher keeps in its home folder. File.ReadAllText throws if the
        /// file has not been written yet.
        /// </summary>
        public static LauncherSettings Read(string home) =>
            JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(home, ".MultiLaunchLauncher.json")));

        public static string SavedToken(string home)
        {
            var crypt = new Crypt();
            return crypt.DecryptString(Read(home).Token, crypt.FixedPassword());
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to ten seconds, then asserts once more. A condition met at
            // the last moment still passes, and a timeout shows up as a failed assertion.
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }

            Assert.True(condition());
        }

        public static void Executable(string path, string script)
        {
            File.WriteAllText(path, script);
            // Waits for chmod so the script is executable before anything tries to start it.
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        /// <summary>
        /// A Windows shortcut in the MS-SHLLINK layout: header, an empty target ID list, LinkInfo
        /// with a local base path and common path suffix, and Unicode command-line arguments.
        /// </summary>
        public static void Shortcut(string path, string basePath, string suffix, string args)
        {
            using var writer = new BinaryWriter(File.Create(path));
            // The plain int writes here and below each take four bytes; the short writes take two.
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(0x01 | 0x02 | 0x20 | 0x80);
            writer.Write(new byte[52]);
            writer.Write((short)2);
            writer.Write((short)0);
            var volumeId = new byte[] {0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0};
            var basePathBytes = Encoding.Default.GetBytes(basePath + "\0");
            var suffixBytes = Encoding.Default.GetBytes(suffix + "\0");
            // Offsets count from the start of the LinkInfo block. With the 17-byte volumeId, the
            // base path starts at 0x1C + 17 = 45. "/bin/" plus its terminator takes 6 bytes (one
            // byte per ASCII character), so the suffix starts at 51. "touch\0" then brings the
            // size written first to 57.
            var basePathOffset = 0x1C + volumeId.Length;
            var suffixOffset = basePathOffset + basePathBytes.Length;
            // The block size comes first, then the remaining header values in order, including the
            // two computed offsets.
            foreach (var value in new[] {suffixOffset + suffixBytes.Length, 0x1C, 1, 0x1C, basePathOffset, 0, suffixOffset})
            {
                writer.Write(value);
            }

            writer.Write(volumeId);
            writer.Write(basePathBytes);
            writer.Write(suffixBytes);
            // The argument length is a count of UTF-16 characters, not bytes, followed by two
            // bytes per character.
            writer.Write((short)args.Length);
            writer.Write(Encoding.Unicode.GetBytes(args));
        }
    }
}
