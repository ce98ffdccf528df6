/*
 * Moves a local file to and from R2 addresses in 16 MiB pieces. Subir reads each piece straight
 * from disk through Cuerpo and PUTs it to its own address. Recepcion works the other way: Avisar
 * queues announced piece addresses in a channel, and Bajar drains that channel, writing each
 * downloaded piece at its offset in a pre-sized file. Both directions run up to three pieces at
 * once, can share a SemaphoreSlim across calls, and report cumulative bytes through Progreso. The
 * channel completes once every distinct piece has been announced, and that ends Bajar's loop.
 */
namespace PuntoDeVenta.Datos;

using System.Text;
using System.Net;

/// <summary>Los archivos se mandan en 16 MiB cada uno, hasta 1 GB.</summary>
internal static class R2Archivo
{
    internal const int Parte = 16 * 1024 * 1024;
    internal const long Tope = 1024L * 1024 * 1024;
    /// <summary>
    /// Ceiling division with a floor of one: a 40 MiB file gives (40 + 15) / 16 = 3 pieces, and an
    /// empty file still counts as one piece.
    /// </summary>
    internal static int Cantidad(long tamano) => (int)Math.Max(1, (tamano + Parte - 1) / Parte);
    /// <summary>
    /// Accepts exactly 16 lowercase hex characters; uppercase letters fail.
    /// </summary>
    internal static bool IdValido(string id)
        => id.Length == 16 && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static void Validar(long tamano, int partes, int parte)
    {
        // Piece size must equal Parte and the count must match Cantidad, so both sides compute the
        // same offsets; exactly 1 GiB (64 pieces) passes, one byte more does not.
        if (tamano < 0 || tamano > Tope || parte != Parte || partes != Cantidad(tamano))
        {
            throw new InvalidDataException("Tamaño o partes del archivo inválidos (hasta 1 GB)");
        }
    }

    /// <summary>Solo se manda y baja a R2, por HTTPS; por HTTP se entra al Worker de
    /// respaldo en el propio equipo, en pruebas.</summary>
    internal static void ValidarUrl(string url)
    {
        // A failed parse leaves u null, so both checks below are false and the exception is
        // thrown.
        _ = Uri.TryCreate(url, UriKind.Absolute, out Uri? u);
        bool remota = u?.Scheme == "https" && u.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase);
        bool local = u?.Scheme == "http" && u.Host == "127.0.0.1"
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VF_RESPALDO_WORKER"));
        if (!remota && !local)
        {
            throw new InvalidDataException("Dirección de transferencia inválida");
        }
    }

    /// <summary>Manda los archivos a sus direcciones de R2 en 16 MiB cada uno, hasta 3 a
    /// la vez; avisa cuánto lleva mandado.</summary>
    internal static async Task Subir(HttpClient http, string ruta, long tamano, string[] urls, bool partes, SemaphoreSlim? cupos, Action<long> avanza, Func<int, CancellationToken, Task> lista, CancellationToken corte)
    {
        using FileStream origen = new(ruta, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked once here; Cuerpo reopens the file for each piece and throws if a
        // read comes up short.
        if (origen.Length != tamano)
        {
            throw new IOException("El archivo cambió de tamaño");
        }

        Progreso progreso = new(urls.Length, avanza);
        // Address n receives the bytes starting at n * Parte; at most three pieces run per call,
        // and cupos, if given, limits further across calls that share it.
        await Parallel.ForEachAsync(Enumerable.Range(0, urls.Length), new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = corte },
            async (n, ct) =>
        {
            // The slot is released in finally, so a failed piece does not leave it taken.
            await (cupos?.WaitAsync(ct) ?? Task.CompletedTask);
            try
            {
                long desde = (long)n * Parte;
                // Only the last piece can be shorter: in a 40 MiB file, piece 2 starts at 32 MiB
                // and carries 8 MiB.
                long tanto = Math.Min(Parte, tamano - desde);
                using CancellationTokenSource mide = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each piece gets its own 30-minute limit on top of the loop's cancellation.
                mide.CancelAfter(TimeSpan.FromMinutes(30));
                using HttpRequestMessage req = new(HttpMethod.Put, urls[n]);
                req.Content = new Cuerpo(ruta, desde, tanto, b => progreso.Anotar(n, b), mide.Token);
                using HttpResponseMessage resp = await http.SendAsync(req, mide.Token);
                // Throwing here makes Parallel.ForEachAsync cancel the other pieces and rethrow to
                // the caller.
                if (!resp.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"No se pudo subir el respaldo (R2 {(int)resp.StatusCode})", null, resp.StatusCode);
                }

                if (partes)
                {
                    // With pieces, the caller is told each finished piece number; otherwise what
                    // was sent stays at its address as it is.
                    await lista(n, mide.Token);
                }
            }
            finally
            {
                cupos?.Release();
            }
        });
    }

    /// <summary>Recibe un respaldo que ya se empezó a mandar: escribe cada parte donde le
    /// toca en el archivo que se está armando mientras van llegando.</summary>
    internal sealed class Recepcion : IDisposable
    {
        internal readonly long Tamano;
        internal readonly int Partes;
        internal readonly CancellationToken Corte;
        /// <summary>
        /// Owned source linked to the caller's token with a 45-minute limit for the whole receive,
        /// waiting for announcements included; Corte is its token.
        /// </summary>
        private readonly CancellationTokenSource _corte;
        /// <summary>
        /// Marks which piece numbers were already queued; it also serves as the lock for Avisar.
        /// </summary>
        private readonly bool[] _avisadas;
        /// <summary>
        /// Carries announced (piece, address) pairs from Avisar to Bajar's loop.
        /// </summary>
        private readonly System.Threading.Channels.Channel<(int N, string Url)>
            _cola = System.Threading.Channels.Channel.CreateUnbounded<(int, string)>();

        private int _cantidad;

        internal Recepcion(long tamano, int partes, int parte, CancellationToken corte)
        {
            // Throws before any token source is created if sizes don't agree.
            Validar(tamano, partes, parte);
            Tamano = tamano;
            Partes = partes;
            _avisadas = new bool[partes];
            _corte = CancellationTokenSource.CreateLinkedTokenSource(corte);
            _corte.CancelAfter(TimeSpan.FromMinutes(45));
            Corte = _corte.Token;
        }

        internal void Avisar(int n, string url)
        {
            lock (_avisadas)
            {
                // A bad number completes the channel with an error, so Bajar fails with it; later
                // writes to the completed channel are ignored.
                if (n < 0 || n >= Partes)
                {
                    _cola.Writer.TryComplete(new InvalidDataException("Número de parte inválido"));
                    return;
                }

                // Repeats are dropped, so each piece is downloaded only once.
                if (_avisadas[n])
                {
                    return;
                }

                _avisadas[n] = true;
                _cola.Writer.TryWrite((n, url));
                // Counting distinct pieces: with Partes = 3, announcing 0, 2, 0, 1 completes the
                // channel on 1.
                if (++_cantidad == Partes)
                {
                    _cola.Writer.TryComplete();
                }
            }
        }

        internal void Cancelar()
        {
            // Calling this after Dispose does nothing, because the ObjectDisposedException is
            // swallowed.
            try { _corte.Cancel(); } catch (ObjectDisposedException) { /* ya se cerró */ }
        }

        public void Dispose() { Cancelar(); _corte.Dispose(); }

        /// <summary>Baja las partes por su dirección en R2: tres a la vez y cada una a la parte
        /// que le toca dentro del archivo al que se le va dando forma.</summary>
        internal async Task Bajar(HttpClient http, string parcial, SemaphoreSlim? cupos,
            Func<int, string, CancellationToken, Task<string>> direccion, Action<long> avanza)
        {
            // CreateNew fails if the partial file already exists; SetLength pre-sizes it so pieces
            // can land at their offsets in any order.
            using (FileStream f = new(parcial, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
            {
                f.SetLength(Tamano);
            }

            Progreso progreso = new(Partes, avanza);
            // Takes pairs as they are announced and ends when the channel completes, or throws the
            // error it was completed with.
            await Parallel.ForEachAsync(_cola.Reader.ReadAllAsync(Corte),
                new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = Corte }, async (p, ct) =>
            {
                await (cupos?.WaitAsync(ct) ?? Task.CompletedTask);
                try
                {
                    // The address actually fetched comes from direccion, given the piece number
                    // and the announced address, and must pass ValidarUrl.
                    string url = await direccion(p.N, p.Url, ct);
                    ValidarUrl(url);
                    using CancellationTokenSource mide = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    mide.CancelAfter(TimeSpan.FromMinutes(30));
                    long desde = (long)p.N * Parte;
                    using HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, mide.Token);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"No se pudo bajar el respaldo (R2 {(int)resp.StatusCode})", null, resp.StatusCode);
                    }

                    int cuanto = (int)Math.Min(Parte, Tamano - desde);
                    using Stream cuerpo = await resp.Content.ReadAsStreamAsync(mide.Token);
                    // Each piece opens its own handle so it can seek independently; a buffer size
                    // of 1 disables FileStream's own buffering.
                    await using FileStream dest = new(parcial, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1, true);
                    dest.Seek(desde, SeekOrigin.Begin);
                    byte[] buffer = new byte[256 * 1024];
                    long copiados = 0;
                    // Reads no more than the piece length; a body that ends early throws.
                    while (copiados < cuanto)
                    {
                        int n = await cuerpo.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, cuanto - copiados)), mide.Token);
                        if (n == 0)
                        {
                            throw new EndOfStreamException("El respaldo terminó antes de tiempo");
                        }

                        await dest.WriteAsync(buffer.AsMemory(0, n), mide.Token);
                        copiados += n;
                        progreso.Anotar(p.N, copiados);
                    }
                }
                finally
                {
                    cupos?.Release();
                }
            });
        }
    }

    /// <summary>
    /// Streams one byte range of the file as a request body, reading it afresh each time it is
    /// serialized.
    /// </summary>
    private sealed class Cuerpo(string ruta, long inicio, long largo, Action<long> avanza, CancellationToken corte) : HttpContent
    {
        /// <summary>
        /// The length is known in advance, so the request can carry a Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = largo; return true; }
        protected override async Task SerializeToStreamAsync(Stream destino, TransportContext? contexto)
        {
            await using FileStream f = new(ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
            f.Seek(inicio, SeekOrigin.Begin);
            byte[] buffer = new byte[256 * 1024];
            long enviados = 0;
            while (enviados < largo)
            {
                int n = await f.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, largo - enviados)), corte);
                if (n == 0)
                {
                    throw new EndOfStreamException("El archivo cambió mientras se mandaba");
                }

                await destino.WriteAsync(buffer.AsMemory(0, n), corte);
                enviados += n;
                // Cumulative bytes for this piece, which Subir forwards to Progreso.
                avanza(enviados);
            }
        }
    }

    private sealed class Progreso(int cantidad, Action<long> avanza)
    {
        /// <summary>
        /// Latest cumulative count per piece; _total is kept equal to their sum.
        /// </summary>
        private readonly long[] _bytes = new long[cantidad];
        private long _total;
        /// <summary>
        /// Starts far in the past so the first Anotar reports at once; halving keeps the
        /// subtraction from overflowing.
        /// </summary>
        private long _cuando = long.MinValue / 2;

        internal void Anotar(int n, long bytes)
        {
            lock (_bytes)
            {
                // Only increases are added: piece 1 going from 3 MiB to 5 MiB adds 2 MiB, and a
                // lower or repeated count changes nothing.
                if (bytes > _bytes[n])
                {
                    _total += bytes - _bytes[n];
                    _bytes[n] = bytes;
                }

                // Reports are spaced at least 700 ms apart; counts still accumulate in between.
                if (Environment.TickCount64 - _cuando < 700)
                {
                    return;
                }

                _cuando = Environment.TickCount64;
                // The callback runs inside the lock, so reports never overlap.
                avanza(_total);
            }
        }
    }

    /// <summary>Manda un cuerpo "{}" a la dirección con un PUT.</summary>
    internal static async Task Vaciar(HttpClient http, string url)
    {
        using CancellationTokenSource espera = new();
        // A fixed five-minute limit, not tied to any caller token.
        espera.CancelAfter(TimeSpan.FromMinutes(5));
        using HttpRequestMessage req = new(HttpMethod.Put, url)
        {
            Content = new ByteArrayContent(Encoding.UTF8.GetBytes("{}")),
        };
        using HttpResponseMessage resp = await http.SendAsync(req, espera.Token);
        if (!resp.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"No se pudo subir el respaldo (R2 {(int)resp.StatusCode})", null, resp.StatusCode);
        }
    }
}
