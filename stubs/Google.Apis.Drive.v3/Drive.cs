// STAND-IN for Google.Apis.Drive.v3, which is not served here: only the Drive calls the backup
// service makes (create a folder, upload a file with progress, list, delete, download), sent to
// Drive's REST interface (v3) through the signed-in HttpClient of the served Google.Apis runtime.
using System.Net.Http.Headers;
using System.Text;
using Google.Apis.Services;
using Google.Apis.Download;
using Google.Apis.Upload;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("mimeType")] public string MimeType { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("parents")] public IList<string> Parents { get; set; }
        [JsonProperty("size")] public long? Size { get; set; }
        [JsonProperty("createdTime")] public DateTimeOffset? CreatedTimeDateTimeOffset { get; set; }
    }

    /// <summary>
    /// The list carries no nextPageToken and ListRequest has no PageToken, so only the first page
    /// is read. The library exposes both for paging.
    /// </summary>
    public class FileList
    {
        [JsonProperty("files")] public IList<File> Files { get; set; }
    }
}

namespace Google.Apis.Drive.v3
{
    using Google.Apis.Drive.v3.Data;

    public class DriveService : BaseClientService
    {
        public static class Scope
        {
            /// <summary>Only the files this program creates or opens.</summary>
            public const string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        internal const string Api = "https://www.googleapis.com/drive/v3/";
        internal const string ApiSubida = "https://www.googleapis.com/upload/drive/v3/";

        public DriveService(Initializer initializer) : base(initializer) => Files = new FilesResource(this);

        public FilesResource Files { get; }

        public override string Name => "drive";
        public override string BaseUri => Api;
        public override string BasePath => "drive/v3/";
        public override IList<string> Features => Array.Empty<string>();

        internal static async Task<string> LeerRespuestaAsync(HttpResponseMessage respuesta, CancellationToken ct)
        {
            var cuerpo = await respuesta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!respuesta.IsSuccessStatusCode)
                throw new HttpRequestException($"Google Drive respondio {(int)respuesta.StatusCode}: {cuerpo}");
            return cuerpo;
        }
    }

    public class FilesResource
    {
        private readonly DriveService _servicio;

        internal FilesResource(DriveService servicio) => _servicio = servicio;

        public CreateRequest Create(File body) => new(_servicio, body);
        public CreateMediaUpload Create(File body, Stream stream, string contentType) => new(_servicio, body, stream, contentType);
        public ListRequest List() => new(_servicio);
        public DeleteRequest Delete(string fileId) => new(_servicio, fileId);
        public GetRequest Get(string fileId) => new(_servicio, fileId);

        private static string Consulta(params (string Clave, object Valor)[] parametros) =>
            string.Join("&", parametros.Where(p => p.Valor != null && p.Valor.ToString() != string.Empty)
                .Select(p => $"{p.Clave}={Uri.EscapeDataString(p.Valor.ToString())}"));

        private static StringContent Json(File archivo) => new(
            JsonConvert.SerializeObject(archivo, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }),
            Encoding.UTF8, "application/json");

        public class CreateRequest
        {
            private readonly DriveService _servicio;
            private readonly File _cuerpo;

            internal CreateRequest(DriveService servicio, File cuerpo) { _servicio = servicio; _cuerpo = cuerpo; }

            public string Fields { get; set; }

            public async Task<File> ExecuteAsync(CancellationToken ct = default)
            {
                using var respuesta = await _servicio.HttpClient.PostAsync(DriveService.Api + "files?" + Consulta(("fields", Fields)), Json(_cuerpo), ct).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<File>(await DriveService.LeerRespuestaAsync(respuesta, ct).ConfigureAwait(false));
            }
        }

        /// <summary>A multipart upload (metadata and content in one request) that reports the bytes sent.</summary>
        public class CreateMediaUpload
        {
            private readonly DriveService _servicio;
            private readonly File _cuerpo;
            private readonly Stream _contenido;
            private readonly string _tipo;

            internal CreateMediaUpload(DriveService servicio, File cuerpo, Stream contenido, string tipo)
            {
                _servicio = servicio; _cuerpo = cuerpo; _contenido = contenido; _tipo = tipo;
            }

            public string Fields { get; set; }
            public event Action<IUploadProgress> ProgressChanged;

            /// <summary>
            /// The file is sent in one multipart POST, and progress counts the bytes read from the
            /// content stream. The library's upload uses the resumable protocol in chunks.
            /// </summary>
            public async Task<IUploadProgress> UploadAsync(CancellationToken ct = default)
            {
                long enviados = 0;
                void Avisar(UploadStatus estado, Exception error = null) =>
                    ProgressChanged?.Invoke(new Progreso(estado, enviados, error));

                Avisar(UploadStatus.Starting);
                try
                {
                    var datos = new StreamContent(new FlujoConProgreso(_contenido, n => { enviados += n; Avisar(UploadStatus.Uploading); }));
                    datos.Headers.ContentType = new MediaTypeHeaderValue(_tipo);
                    using var multiparte = new MultipartContent("related") { Json(_cuerpo), datos };
                    var url = DriveService.ApiSubida + "files?" + Consulta(("uploadType", "multipart"), ("fields", Fields));
                    using var respuesta = await _servicio.HttpClient.PostAsync(url, multiparte, ct).ConfigureAwait(false);
                    // The response body is read only to detect an error and is then dropped,
                    // unlike the library, which keeps the created file in ResponseBody.
                    await DriveService.LeerRespuestaAsync(respuesta, ct).ConfigureAwait(false);
                    var final = new Progreso(UploadStatus.Completed, enviados, null);
                    ProgressChanged?.Invoke(final);
                    return final;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var fallo = new Progreso(UploadStatus.Failed, enviados, ex);
                    ProgressChanged?.Invoke(fallo);
                    return fallo;
                }
            }
        }

        public class ListRequest
        {
            private readonly DriveService _servicio;

            internal ListRequest(DriveService servicio) => _servicio = servicio;

            public string Q { get; set; }
            public string Spaces { get; set; }
            public string Fields { get; set; }
            public string OrderBy { get; set; }
            public int? PageSize { get; set; }

            public async Task<FileList> ExecuteAsync(CancellationToken ct = default)
            {
                var url = DriveService.Api + "files?" + Consulta(("q", Q), ("spaces", Spaces), ("fields", Fields), ("orderBy", OrderBy), ("pageSize", PageSize));
                using var respuesta = await _servicio.HttpClient.GetAsync(url, ct).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<FileList>(await DriveService.LeerRespuestaAsync(respuesta, ct).ConfigureAwait(false));
            }
        }

        public class DeleteRequest
        {
            private readonly DriveService _servicio;
            private readonly string _id;

            internal DeleteRequest(DriveService servicio, string id) { _servicio = servicio; _id = id; }

            public async Task<string> ExecuteAsync(CancellationToken ct = default)
            {
                using var respuesta = await _servicio.HttpClient.DeleteAsync(DriveService.Api + "files/" + Uri.EscapeDataString(_id), ct).ConfigureAwait(false);
                return await DriveService.LeerRespuestaAsync(respuesta, ct).ConfigureAwait(false);
            }
        }

        public class GetRequest
        {
            private readonly DriveService _servicio;
            private readonly string _id;

            internal GetRequest(DriveService servicio, string id) { _servicio = servicio; _id = id; }

            /// <summary>Writes the file's content (alt=media) into the stream.</summary>
            public async Task<IDownloadProgress> DownloadAsync(Stream destino, CancellationToken ct = default)
            {
                using var respuesta = await _servicio.HttpClient.GetAsync(DriveService.Api + "files/" + Uri.EscapeDataString(_id) + "?alt=media", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!respuesta.IsSuccessStatusCode)
                    await DriveService.LeerRespuestaAsync(respuesta, ct).ConfigureAwait(false);
                await respuesta.Content.CopyToAsync(destino, ct).ConfigureAwait(false);
                // BytesDownloaded is the destination's whole length, including anything it held
                // before, or 0 for a stream that cannot seek. The library counts the bytes it
                // actually wrote.
                return new Descarga(destino.CanSeek ? destino.Length : 0);
            }
        }

        private sealed record Progreso(UploadStatus Status, long BytesSent, Exception Exception) : IUploadProgress;

        private sealed record Descarga(long BytesDownloaded) : IDownloadProgress
        {
            public Google.Apis.Download.DownloadStatus Status => Google.Apis.Download.DownloadStatus.Completed;
            public Exception Exception => null;
        }

        /// <summary>Reads through to the upload's content, telling how many bytes each read took.</summary>
        private sealed class FlujoConProgreso : Stream
        {
            private readonly Stream _base;
            private readonly Action<int> _leidos;

            public FlujoConProgreso(Stream b, Action<int> leidos) { _base = b; _leidos = leidos; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _base.Read(buffer, offset, count);
                if (n > 0) _leidos(n);
                return n;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => _base.Length;
            public override long Position { get => _base.Position; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
