/*
 * Prints ticket images on a named Windows printer, or the default one when the name is empty.
 * Prepare only validates the printer; each PrintImage builds a fresh print document, so nothing
 * stays open between tickets.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Melmeza.Shop.Totem.Business;

/// <summary>
/// Stampante di Windows indicata per nome (vuoto: la stampante predefinita). Il biglietto è
/// stampato alla larghezza dell'area stampabile.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
[SupportedOSPlatform("windows")]
public class WinPrinter : TicketPrinter
{
    private readonly string _name;

    public WinPrinter(string name, ILogger logger) : base(logger)
    {
        _name = name;
    }

    public override void Prepare()
    {
        var settings = new PrinterSettings();
        if (!string.IsNullOrEmpty(_name))
            settings.PrinterName = _name;
        // An unknown name makes IsValid false, so Prepare throws instead of the first ticket
        // failing.
        if (!settings.IsValid)
            throw new InvalidOperationException($"Stampante '{settings.PrinterName}' non disponibile");
        Logger.LogInformation("Stampante Windows '{Printer}' pronta", settings.PrinterName);
    }

    protected override bool PrintImage(byte[] image)
    {
        using var stream = new MemoryStream(image);
        using var bitmap = new Bitmap(stream);
        // StandardPrintController prints without the default progress dialog.
        using var document = new PrintDocument { DocumentName = "Biglietto", PrintController = new StandardPrintController() };
        if (!string.IsNullOrEmpty(_name))
            document.PrinterSettings.PrinterName = _name;
        document.PrintPage += (_, e) =>
        {
            var width = e.PageSettings.PrintableArea.Width;
            // Height keeps the aspect ratio: a 400x600 image on a printable width of 300 is drawn
            // 300x450.
            e.Graphics!.DrawImage(bitmap, 0, 0, width, width * bitmap.Height / bitmap.Width);
            e.HasMorePages = false;
        };
        // Print runs PrintPage synchronously; TicketPrinter already calls this off the UI thread.
        document.Print();
        return true;
    }

    /// <summary>Nessuna risorsa aperta: la stampante di Windows si usa a ogni biglietto.</summary>
    public override void Dispose()
    {
    }
}
