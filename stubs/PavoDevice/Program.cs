// Stand-in for the Pavo payment and fiscal device (ÖKC) that PavoFiscalDeviceAdapter posts to over
// HTTP. It answers the adapter's four routes (/Pairing, /PaymentMediators, /CompleteSale,
// /CancelSale) with JSON in the shapes of Hardware/Fiscal/Pavo/PavoModels.cs, each answer computed
// from the request. Start: dotnet run --project stubs/PavoDevice -- <port> [--no-open-account]
// Typing "decline" (optionally followed by a status id) and Enter declines the next sale, as when the
// customer cancels on the device.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves the adapter's HTTP calls from one background loop. ServeAsync reads each request body as
// JSON, and Answer logs it in Requests. Answer then returns an error for any TransactionSequence
// that is not above the last one seen for the same Fingerprint, and otherwise answers by route.
// Completed sales stay in Orders so a later /CancelSale can find them. Tests read Requests and
// Orders directly and call DeclineNextSale to make the next sale come back with a non-completed
// status.
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var device = new PavoDevice.PavoDeviceServer(port, openAccount: !args.Contains("--no-open-account"));
Console.WriteLine($"Pavo stand-in listening on http://127.0.0.1:{port}/");
while (Console.ReadLine() is { } line)
    if (line.StartsWith("decline"))
        device.DeclineNextSale(int.TryParse(line[7..], out var status) ? status : 8);
Thread.Sleep(Timeout.Infinite);

namespace PavoDevice
{
    public sealed record Mediator(int Id, int PaymentTypeId, string Name);

    public sealed class Order(string saleNumber, string documentNo)
    {
        public string SaleNumber { get; } = saleNumber;
        public string DocumentNo { get; } = documentNo;
        public bool Cancelled { get; set; }
    }

    public sealed class PavoDeviceServer : IDisposable
    {
        // StatusId of a completed sale; a declined one carries the status it was told to decline with.
        public const int Completed = 1;

        private readonly HttpListener _listener = new();
        private readonly List<Mediator> _mediators = [new(1, 1, "Nakit"), new(2, 2, "Kredi Kartı")];
        private readonly Dictionary<string, long> _lastSequence = [];
        private int? _declineNext;

        /// <summary>Completed sales by order number.</summary>
        public Dictionary<string, Order> Orders { get; } = [];

        /// <summary>Every request received, in order, with its route and JSON body.</summary>
        public List<(string Route, JsonNode Body)> Requests { get; } = [];

        public PavoDeviceServer(int port, bool openAccount = true)
        {
            if (openAccount) _mediators.Add(new(3, 9, "Açık Hesap"));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public void DeclineNextSale(int statusId) => _declineNext = statusId;

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = JsonNode.Parse(await reader.ReadToEndAsync()) ?? new JsonObject();
                var (status, answer) = Answer(context.Request.Url!.AbsolutePath, body);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private (int Status, object Answer) Answer(string route, JsonNode body)
        {
            Requests.Add((route, body));
            // The device refuses a transaction sequence that does not follow the terminal's last one.
            var fingerprint = (string?)body["TransactionHandle"]?["Fingerprint"] ?? "";
            var sequence = (long?)body["TransactionHandle"]?["TransactionSequence"] ?? 0;
            if (sequence <= _lastSequence.GetValueOrDefault(fingerprint))
                return (200, Error("SEQUENCE", $"İşlem sırası {sequence} daha önce kullanıldı."));
            _lastSequence[fingerprint] = sequence;

            var orderNo = (string?)body["Sale"]?["OrderNo"] ?? "";
            switch (route)
            {
                case "/Pairing":
                    return (200, new { HasError = false });
                case "/PaymentMediators":
                    return (200, new { HasError = false, Data = new { PaymentMediators = _mediators } });
                case "/CompleteSale":
                    if (Orders.ContainsKey(orderNo))
                        return (200, Error("ORDER_EXISTS", $"{orderNo} numaralı sipariş zaten var."));
                    var payments = body["Sale"]?["PaymentInformations"]?.AsArray() ?? [];
                    if (payments.Any(p => _mediators.All(m => m.Id != (int)p!["Mediator"]!)))
                        return (200, Error("MEDIATOR", "Bilinmeyen ödeme aracısı."));
                    if (_declineNext is int declined)
                    {
                        _declineNext = null;
                        return (200, new { HasError = false, Data = new { StatusId = declined, OrderNo = orderNo } });
                    }
                    var number = Orders.Count + 1;
                    var order = Orders[orderNo] = new Order($"S{number:0000}", $"F{number:00000000}");
                    return (200, new
                    {
                        HasError = false,
                        Data = new
                        {
                            StatusId = Completed,
                            OrderNo = orderNo,
                            order.SaleNumber,
                            FinancialDocuments = new[] { new { order.DocumentNo } },
                        },
                    });
                case "/CancelSale":
                    if (!Orders.TryGetValue(orderNo, out var known) || known.Cancelled)
                        return (200, Error("ORDER_NOT_FOUND", $"{orderNo} numaralı tamamlanmış sipariş yok."));
                    known.Cancelled = true;
                    return (200, new { HasError = false, Data = new { OrderNo = orderNo } });
                default:
                    return (404, Error("NOT_FOUND", route));
            }
        }

        private static object Error(string code, string message) => new { HasError = true, ErrorCode = code, Message = message };
    }
}
