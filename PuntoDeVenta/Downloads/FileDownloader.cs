/*
 * Splits files of up to 1 GiB into fixed 16 MiB parts and works on the parts three at a time with
 * a shared HttpClient. DownloadFileAsync needs an existing file whose size matches the expected
 * length, and it walks every part index. ChunkCollector instead creates and presizes a new file,
 * then takes parts as AddPart announces them, and it finishes once every index has arrived. Both
 * paths sum per-part byte counts through a throttled ProgressTracker. FileRangeContent streams one
 * byte range of a file as a request body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Downloads
{
  internal static partial class FileDownloader
  {
    internal const int PartSize = 16777216;
    internal const long MaxFileSizeBytes = 1073741824L;
    /// <summary>
    /// Ceiling division with a floor of one: 20,000,000 bytes gives (20,000,000 + 16,777,215) /
    /// 16,777,216 = 2, an empty file still gives 1, and the 1 GiB maximum gives 64.
    /// </summary>
    internal static int CountParts(long tamano) => (int)Math.Max(1L, (tamano + PartSize - 1) / PartSize);
    /// <summary>
    /// Requires exactly 16 characters, each a digit or a lowercase a–f; uppercase letters are
    /// rejected.
    /// </summary>
    internal static bool IsValidHexKey(string sha)
      => sha.Length == 16 && sha.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    internal static void ValidatePartLayout(long tamano, int partes, int tamanoParte)
    {
      // Rejects sizes outside 0..1 GiB, any part size other than PartSize, and a part count that
      // disagrees with CountParts for the given size.
      if (tamano < 0 || tamano > MaxFileSizeBytes || tamanoParte != PartSize || partes != CountParts(tamano))
        throw new InvalidDataException("La respuesta de descarga no es válida.");
    }
    internal static void EnsureTrustedUrl(string url)
    {
      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
        || (uri.Scheme != "https" || !uri.Host.EndsWith("pos-updates.example", StringComparison.OrdinalIgnoreCase))
        && (uri.Scheme != "http" || uri.Host != "127.0.0.1"
          || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("POS_DOWNLOAD_TEST"))))
        throw new InvalidDataException("El enlace de descarga no es válido.");
    }

    internal static async Task DownloadFileAsync(HttpClient client, string path, long length, string[] parts,
      bool resume, SemaphoreSlim gate, Action<long> progress,
      Func<int, CancellationToken, Task> partWorker, CancellationToken token)
    {
      var contexto = new PartDownloadContext
      {
        gate = gate, parts = parts, resume = resume, length = length,
        path = path, client = client, partWorker = partWorker
      };
      // The stream stays open, shared for reading, until the whole parallel run ends.
      using var archivo = new FileStream(contexto.path, FileMode.Open, FileAccess.Read, FileShare.Read);
      if (archivo.Length != contexto.length) throw new IOException("Tamaño inesperado al concatenar.");
      contexto.tracker = new ProgressTracker(contexto.parts.Length, progress);
      // Indexes 0..n-1 go to the context's per-part method, at most three at once; the token stops
      // scheduling further parts.
      await Parallel.ForEachAsync(Enumerable.Range(0, contexto.parts.Length),
        new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = token },
        contexto.DownloadPartAsync);
    }

    private sealed partial class PartDownloadContext
    {
      internal SemaphoreSlim gate;
      internal string[] parts;
      internal bool resume;
      internal long length;
      internal string path;
      internal ProgressTracker tracker;
      internal HttpClient client;
      internal Func<int, CancellationToken, Task> partWorker;
    }

    /// <summary>
    /// Keeps the highest cumulative byte count seen for each part and forwards their overall sum.
    /// </summary>
    private sealed class ProgressTracker(int cantidad, Action<long> avanza)
    {
      private readonly long[] porParte = new long[cantidad];
      private long total;
      /// <summary>
      /// Starting far in the past makes the first Report always call back; half of MinValue keeps
      /// the subtraction from overflowing.
      /// </summary>
      private long ultimo = long.MinValue / 2;

      internal void Report(int parte, long acumulado)
      {
        lock (porParte)
        {
          // Only growth counts: a part reporting 100 then 60 bytes leaves total at 100, so
          // repeated or out-of-order reports never lower it.
          if (acumulado > porParte[parte]) { total += acumulado - porParte[parte]; porParte[parte] = acumulado; }
          // A report within 700 ms of the last forwarded one still updates total but skips the
          // callback, which runs inside the lock.
          if (Environment.TickCount64 - ultimo < 700) return;
          ultimo = Environment.TickCount64;
          avanza(total);
        }
      }
    }

    private sealed class FileRangeContent(string ruta, long inicio, long tamano,
      Action<long> progreso, CancellationToken corte) : HttpContent
    {
      /// <summary>
      /// The length is known in advance, so the body is sent with a Content-Length.
      /// </summary>
      protected override bool TryComputeLength(out long tamanio) { tamanio = tamano; return true; }
      protected override async Task SerializeToStreamAsync(Stream destino, TransportContext? contexto)
      {
        await using var fuente = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        fuente.Seek(inicio, SeekOrigin.Begin);
        var bloque = new byte[256 << 10];
        long enviado = 0;
        while (enviado < tamano)
        {
          // Each read is capped at the bytes that remain, so nothing past the range is sent.
          var leido = await fuente.ReadAsync(
            bloque.AsMemory(0, (int)Math.Min(bloque.Length, tamano - enviado)), corte);
          // A file shorter than inicio + tamano fails here instead of sending a short body.
          if (leido == 0) throw new EndOfStreamException();
          await destino.WriteAsync(bloque.AsMemory(0, leido), corte);
          enviado += leido;
          // Passes the cumulative count for this range, the form ProgressTracker.Report expects.
          progreso(enviado);
        }
      }
    }

    internal sealed partial class ChunkCollector : IDisposable
    {
      internal readonly long TotalLength;
      internal readonly int partes;
      internal readonly CancellationToken aborto;
      /// <summary>
      /// Linked to the caller's token and also cancelled after 45 minutes; aborto is its token.
      /// </summary>
      private readonly CancellationTokenSource precorte;
      private readonly bool[] entregada;
      private int aceptadas;
      private readonly Channel<(int Parte, string Sha)> entregas
        = Channel.CreateUnbounded<(int Parte, string Sha)>();
      internal ChunkCollector(long tamano, int partes, int parte, CancellationToken corte)
      {
        ValidatePartLayout(tamano, partes, parte);
        TotalLength = tamano; this.partes = partes; entregada = new bool[partes];
        precorte = CancellationTokenSource.CreateLinkedTokenSource(corte);
        precorte.CancelAfter(TimeSpan.FromMinutes(45));
        aborto = precorte.Token;
      }
      internal void AddPart(int parte, string sha)
      {
        lock (entregada)
        {
          // An out-of-range index completes the channel with an error, which surfaces in the
          // reader of DownloadChunksAsync; later writes are ignored.
          if (parte < 0 || parte >= partes) { entregas.Writer.TryComplete(new InvalidDataException("Parte fuera de rango.")); return; }
          // A repeated index is dropped, so each part is queued once.
          if (entregada[parte]) return;
          entregada[parte] = true;
          entregas.Writer.TryWrite((parte, sha));
          // Completing after the last distinct part lets ReadAllAsync end, so DownloadChunksAsync
          // returns.
          if (++aceptadas == partes) entregas.Writer.TryComplete();
        }
      }
      /// <summary>
      /// Swallows ObjectDisposedException, so calling it after Dispose does nothing.
      /// </summary>
      internal void Cancel() { try { precorte.Cancel(); } catch (ObjectDisposedException) { } }
      public void Dispose() { Cancel(); precorte.Dispose(); }

      internal async Task DownloadChunksAsync(HttpClient cliente, string ruta, SemaphoreSlim gate,
        Func<int, string, CancellationToken, Task<string>> confirmarParte, Action<long> progreso)
      {
        var trabajador = new ChunkWorker
        {
          gate = gate, Owner = this, partWorker = confirmarParte, client = cliente, path = ruta
        };
        // CreateNew throws if the file already exists; the full length is allocated and the handle
        // closed before any part is processed.
        using (var archivo = new FileStream(trabajador.path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
          archivo.SetLength(TotalLength);
        trabajador.tracker = new ProgressTracker(partes, progreso);
        // Parts are processed in arrival order, up to three at once, until the channel completes
        // or aborto fires.
        await Parallel.ForEachAsync(entregas.Reader.ReadAllAsync(aborto),
          new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = aborto },
          trabajador.ProcessPartAsync);
      }

      private sealed partial class ChunkWorker
      {
        internal SemaphoreSlim gate;
        internal ChunkCollector Owner;
        internal Func<int, string, CancellationToken, Task<string>> partWorker;
        internal HttpClient client;
        internal string path;
        internal ProgressTracker tracker;
      }
    }
  }
}
