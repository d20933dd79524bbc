// STAND-IN for Tamir.SharpSsh, which is not served here: the Sftp and SshExec members that
// SftpXmlStorage calls (password login, list, make a folder, upload, download, run a command), done by SSH.NET.
using System.Collections;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class Sftp
    {
        private readonly string _host;
        private readonly string _usuario;
        private SftpClient _cliente;

        public Sftp(string host, string user)
        {
            _host = host;
            _usuario = user;
        }

        public string Password { get; set; }

        public void Connect(int port)
        {
            _cliente = new SftpClient(_host, port, _usuario, Password);
            _cliente.Connect();
        }

        /// <summary>The names in a remote folder, "." and ".." included.</summary>
        public ArrayList GetFileList(string path) => new(_cliente.ListDirectory(path).Select(f => f.Name).ToList());

        public void Mkdir(string directory) => _cliente.CreateDirectory(directory);

        public void Put(string fromFilePath, string toFilePath)
        {
            using var origen = File.OpenRead(fromFilePath);
            _cliente.UploadFile(origen, toFilePath, true);
        }

        public void Get(string fromFilePath, string toFilePath)
        {
            using var destino = File.Create(toFilePath);
            _cliente.DownloadFile(fromFilePath, destino);
        }

        public void Close()
        {
            _cliente?.Disconnect();
            _cliente?.Dispose();
            _cliente = null;
        }
    }

    public class SshExec
    {
        private readonly string _host;
        private readonly string _usuario;
        private SshClient _cliente;

        public SshExec(string host, string user)
        {
            _host = host;
            _usuario = user;
        }

        public string Password { get; set; }

        public void Connect(int port)
        {
            _cliente = new SshClient(_host, port, _usuario, Password);
            _cliente.Connect();
        }

        /// <summary>Runs the command and gives its exit status; its output and errors come back in the two strings.</summary>
        public int RunCommand(string command, ref string stdOut, ref string stdErr)
        {
            using var comando = _cliente.RunCommand(command);
            stdOut = comando.Result;
            stdErr = comando.Error;
            return comando.ExitStatus ?? -1;
        }

        public void Close()
        {
            _cliente?.Disconnect();
            _cliente?.Dispose();
            _cliente = null;
        }
    }
}
