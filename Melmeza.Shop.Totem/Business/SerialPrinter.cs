using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Melmeza.Shop.Totem.Win.Config;

namespace Melmeza.Shop.Totem.Business;

/// <summary>
/// Stampante termica ESC/POS sulla porta seriale di <see cref="SerialParams"/>: il biglietto è
/// inviato come immagine raster a 1 bit, alla sua larghezza.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
[SupportedOSPlatform("windows")]
public class SerialPrinter : TicketPrinter
{
    private readonly SerialParams _serial;
    private readonly object _lock = new();
    private SerialPort? _port;

    public SerialPrinter(SerialParams serial, ILogger logger) : base(logger)
    {
        _serial = serial;
    }

    public override void Prepare()
    {
        lock (_lock)
        {
            _port?.Dispose();
            _port = new SerialPort(_serial.PortName, _serial.BaudRate, _serial.Parity, _serial.DataBits, _serial.StopBits)
            {
                Handshake = _serial.Handshake
            };
            _port.Open();
            var setup = Setup(_serial);
            _port.Write(setup, 0, setup.Length);
        }
        Logger.LogInformation("Stampante seriale pronta su {Port}", _serial.PortName);
    }

    protected override bool PrintImage(byte[] image)
    {
        using var stream = new MemoryStream(image);
        using var bitmap = new Bitmap(stream);
        var data = Raster(bitmap.Width, bitmap.Height, (x, y) =>
        {
            var c = bitmap.GetPixel(x, y);
            return c.A > 127 && (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128;
        });
        lock (_lock)
        {
            if (_port is not { IsOpen: true })
                throw new InvalidOperationException($"Porta {_serial.PortName} non aperta");
            _port.Write(data, 0, data.Length);
        }
        return true;
    }

    /// <summary>
    /// Inizializzazione (ESC @) e, se impostati, punti massimi e riscaldamento della testina
    /// (ESC 7 n1 n2 n3).
    /// </summary>
    internal static byte[] Setup(SerialParams serial) =>
        serial.MaxPrintingDots != 0 || serial.HeatingTime != 0 || serial.HeatingInterval != 0
            ? [0x1B, 0x40, 0x1B, 0x37, serial.MaxPrintingDots, serial.HeatingTime, serial.HeatingInterval]
            : [0x1B, 0x40];

    /// <summary>
    /// Immagine raster (GS v 0): righe di (larghezza+7)/8 byte, il bit più alto è il punto più a
    /// sinistra, 1 = nero; poi avanzamento di 4 righe (ESC d 4).
    /// </summary>
    internal static byte[] Raster(int width, int height, Func<int, int, bool> black)
    {
        var rowBytes = (width + 7) / 8;
        var data = new byte[8 + rowBytes * height + 3];
        data[0] = 0x1D; data[1] = 0x76; data[2] = 0x30; data[3] = 0;
        data[4] = (byte)rowBytes; data[5] = (byte)(rowBytes >> 8);
        data[6] = (byte)height; data[7] = (byte)(height >> 8);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (black(x, y))
                    data[8 + y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
        data[^3] = 0x1B; data[^2] = 0x64; data[^1] = 4;
        return data;
    }

    public override void Dispose()
    {
        lock (_lock)
        {
            _port?.Dispose();
            _port = null;
        }
    }
}
