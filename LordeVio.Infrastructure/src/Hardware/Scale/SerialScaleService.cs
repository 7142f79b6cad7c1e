/*
 * Reads weights from a scale on a serial port and keeps the latest one in LiveWeight. The
 * DataReceived handler adds incoming text to a shared buffer and splits it on CR/LF. It parses
 * each complete line with ScaleFrameParser and raises WeightChanged on each success. Any
 * unterminated tail is kept for the next event. As a hosted service it connects at start when the
 * settings are enabled and disconnects at stop. ApplySettings swaps the settings and reconnects.
 * _lock guards both the port replacement and the buffer.
 */
using System.IO.Ports;
using System.Text;
using LordeVio.Core.Abstractions;
using Microsoft.Extensions.Hosting;

namespace LordeVio.Infrastructure.Hardware.Scale
{
    public sealed class SerialScaleService : IScaleService, IHostedService, IDisposable
    {
        private SerialPort? _port;
        private readonly StringBuilder _buffer = new();
        private readonly object _lock = new();

        /// <summary>
        /// The default has a blank port and Enabled false, so StartAsync does nothing until
        /// ApplySettings supplies real settings.
        /// </summary>
        private ScaleSettings _settings = new("", 9600, Parity.None, 8, StopBits.One, false);

        public bool IsConnected => _port?.IsOpen ?? false;

        public decimal? LiveWeight { get; private set; }

        public int ParseFailureCount { get; private set; }

        public event EventHandler<decimal?>? WeightChanged;

        public void ApplySettings(ScaleSettings settings)
        {
            _settings = settings;
            // Disconnecting first closes the old port and detaches its handler even when the new
            // settings are disabled.
            Disconnect();

            if (settings.Enabled)
                _ = TryConnectAsync(CancellationToken.None);
        }

        /// <summary>
        /// The work is done synchronously under the lock and an already completed task is returned.
        /// The result is false for a blank port name or for any exception while creating or opening
        /// the port.
        /// </summary>
        public Task<bool> TryConnectAsync(CancellationToken ct = default)
        {
            lock (_lock)
            {
                try
                {
                    // Disconnect takes _lock again on the same thread; C# locks are reentrant, so
                    // this nesting does not deadlock.
                    Disconnect();

                    if (string.IsNullOrWhiteSpace(_settings.PortName))
                    {
                        return Task.FromResult(false);
                    }

                    _port = new SerialPort(_settings.PortName, _settings.BaudRate, _settings.Parity, _settings.DataBits, _settings.StopBits)
                    {
                        ReadTimeout = 2000,
                        WriteTimeout = 2000
                    };
                    // The handler is attached before Open so that no data arriving right after
                    // opening goes unobserved.
                    _port.DataReceived += OnDataReceived;
                    _port.Open();
                    return Task.FromResult(true);
                }
                catch
                {
                    _port = null;
                    return Task.FromResult(false);
                }
            }
        }

        public void Disconnect()
        {
            lock (_lock)
            {
                // A second call does nothing, because _port is already null.
                if (_port == null) return;

                try
                {
                    _port.DataReceived -= OnDataReceived;
                    if (_port.IsOpen)
                        _port.Close();
                }
                catch
                {
                }
                finally
                {
                    // The finally disposes and clears the port even when Close threw.
                    _port.Dispose();
                    _port = null;
                }
            }
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (_port == null) return;

            string incoming;
            try
            {
                incoming = _port.ReadExisting();
            }
            catch
            {
                return;
            }

            lock (_lock)
            {
                _buffer.Append(incoming);
                var text = _buffer.ToString();

                // Example: the buffer "12.5\r\n13." gives the parts ["12.5", "13."] with no final
                // delimiter, so only "12.5" is parsed and "13." waits. When "0\r\n" arrives next,
                // the buffer becomes "13.0\r\n" and that line is parsed.
                var parts = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var endsWithDelimiter = text.Length > 0 && (text[^1] == '\r' || text[^1] == '\n');
                var completeCount = endsWithDelimiter ? parts.Length : parts.Length - 1;

                for (var i = 0; i < completeCount; i++)
                {
                    if (ScaleFrameParser.TryParse(parts[i], out var weight))
                    {
                        LiveWeight = weight;
                        WeightChanged?.Invoke(this, weight);
                    }
                    else
                    {
                        // Counts complete lines that yield no number, such as a frame with no
                        // digits.
                        ParseFailureCount++;
                    }
                }

                // The buffer is rebuilt from the unterminated tail alone, so text that has been
                // parsed is never read twice.
                _buffer.Clear();
                if (!endsWithDelimiter && parts.Length > 0)
                    _buffer.Append(parts[^1]);
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (_settings.Enabled)
                return TryConnectAsync(cancellationToken);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Dispose only disconnects, which makes repeated calls harmless.
        /// </summary>
        public void Dispose() => Disconnect();
    }
}
