using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Downloads
{
  internal static partial class FileDownloader
  {
    private sealed partial class PartDownloadContext
    {
      /// <summary>
      /// Sends part n to its address; with resume the caller is told each finished part.
      /// </summary>
      internal async ValueTask DownloadPartAsync(int n, CancellationToken ct)
      {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take; a null gate leaves only the three-worker limit.
        await (gate?.WaitAsync(ct) ?? Task.CompletedTask);
        try
        {
          // The cast comes first so the product is computed in long; in int it would overflow from
          // part 128 on, since 128 × 16777216 = 2^31.
          long desde = (long)n * PartSize;
          using var mide = CancellationTokenSource.CreateLinkedTokenSource(ct);
          mide.CancelAfter(TimeSpan.FromMinutes(30));
          // The last part sends only the remainder: for 20000000 bytes, part 1 sends 20000000 -
          // 16777216 = 3222784 bytes.
          using var req = new HttpRequestMessage(HttpMethod.Put, parts[n])
          {
            Content = new FileRangeContent(path, desde, Math.Min(PartSize, length - desde), b => tracker.Report(n, b), mide.Token)
          };
          using var resp = await client.SendAsync(req, mide.Token);
          if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"No se pudo enviar la parte ({(int)resp.StatusCode}).", null, resp.StatusCode);
          // partWorker runs only after a successful upload, still holding the gate and within the
          // same 30-minute limit.
          if (resume) await partWorker(n, mide.Token);
        }
        finally { gate?.Release(); }
      }
    }

    internal sealed partial class ChunkCollector
    {
      private sealed partial class ChunkWorker
      {
        /// <summary>
        /// Fetches one announced part from its confirmed address and writes it at its own offset.
        /// </summary>
        internal async ValueTask ProcessPartAsync((int Parte, string Sha) p, CancellationToken ct)
        {
          await (gate?.WaitAsync(ct) ?? Task.CompletedTask);
          try
          {
            // The address is fetched with the announced sha and checked by EnsureTrustedUrl before
            // any request is made.
            var url = await partWorker(p.Parte, p.Sha, ct);
            EnsureTrustedUrl(url);
            using var mide = CancellationTokenSource.CreateLinkedTokenSource(ct);
            mide.CancelAfter(TimeSpan.FromMinutes(30));
            long desde = (long)p.Parte * PartSize;
            using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, mide.Token);
            if (!resp.IsSuccessStatusCode)
              throw new HttpRequestException($"No se pudo bajar la parte ({(int)resp.StatusCode}).", null, resp.StatusCode);
            long cuanto = Math.Min(PartSize, Owner.TotalLength - desde);
            using var cuerpo = await resp.Content.ReadAsStreamAsync(mide.Token);
            // Buffer size 1 and FileShare.ReadWrite let up to three workers each hold their own
            // handle and write their own range of the same file.
            await using var destino = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1, true);
            destino.Seek(desde, SeekOrigin.Begin);
            var bloque = new byte[256 << 10];
            long copiados = 0;
            while (copiados < cuanto)
            {
              var leido = await cuerpo.ReadAsync(bloque.AsMemory(0, (int)Math.Min(bloque.Length, cuanto - copiados)), mide.Token);
              if (leido == 0) throw new EndOfStreamException("La parte terminó antes de tiempo.");
              await destino.WriteAsync(bloque.AsMemory(0, leido), mide.Token);
              copiados += leido;
              tracker.Report(p.Parte, copiados);
            }
          }
          finally { gate?.Release(); }
        }
      }
    }
  }
}
