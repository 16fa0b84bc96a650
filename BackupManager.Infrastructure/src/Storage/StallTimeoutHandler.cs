namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Таймаут бездействия для потоковых запросов: общий таймаут HttpClient выключен (файлы во много
/// гигабайт), поэтому обрывается только запрос, в котором <paramref name="stall"/> не двигались данные —
/// ни отправка тела, ни ожидание ответа, ни каждое чтение тела ответа. Обрыв — <see cref="TimeoutException"/>.
/// </summary>
public sealed class StallTimeoutHandler(TimeSpan stall, HttpMessageHandler inner) : DelegatingHandler(inner)
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (stall <= TimeSpan.Zero || stall == Timeout.InfiniteTimeSpan)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        using var watch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        watch.CancelAfter(stall);
        if (request.Content is { } content)
        {
            // Каждый отправленный блок тела продлевает срок; ответ может прийти раньше конца тела.
            request.Content = new ActivityContent(content, () =>
            {
                try { watch.CancelAfter(stall); }
                catch (ObjectDisposedException) { }
            });
        }

        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, watch.Token);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw Stalled(request.RequestUri, exception);
        }

        var body = response.Content;
        response.Content = new StreamContent(new StallStream(await body.ReadAsStreamAsync(cancellationToken), stall, request.RequestUri));
        foreach (var header in body.Headers)
        {
            response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        return response;
    }

    private static TimeoutException Stalled(Uri? uri, Exception inner) =>
        new($"Сервер не передавал данные дольше отведённого времени ({uri}).", inner);

    /// <summary>Тело запроса, сообщающее о каждом отправленном блоке.</summary>
    private sealed class ActivityContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly Action _touch;

        public ActivityContent(HttpContent inner, Action touch)
        {
            _inner = inner;
            _touch = touch;
            foreach (var header in inner.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            await using var source = await _inner.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                _touch();
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _inner.Headers.ContentLength ?? -1;
            return length >= 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Тело ответа со сроком на каждое чтение.</summary>
    private sealed class StallStream(Stream inner, TimeSpan stall, Uri? uri) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var watch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            watch.CancelAfter(stall);
            try
            {
                return await inner.ReadAsync(buffer, watch.Token);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw Stalled(uri, exception);
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
