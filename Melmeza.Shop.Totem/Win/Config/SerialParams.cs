/*
 * Serial port settings plus three byte-sized printing values, with the port settings defaulted in
 * the constructor.
 */
using System.IO.Ports;

namespace Melmeza.Shop.Totem.Win.Config
{
    public class SerialParams
    {
        public virtual string PortName { get; set; } = string.Empty;
        public SerialParams()
        {
            PortName = @"COM5";
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            // RequestToSend uses the hardware RTS/CTS lines for flow control.
            Handshake = Handshake.RequestToSend;
            StopBits = StopBits.One;
        }

        public virtual int BaudRate { get; set; }
        public virtual Parity Parity { get; set; }
        public virtual int DataBits { get; set; }
        public virtual StopBits StopBits { get; set; }
        public virtual Handshake Handshake { get; set; }
        /// <summary>
        /// These three byte values get no default, so they stay 0 until set.
        /// </summary>
        public virtual byte MaxPrintingDots { get; set; }
        public virtual byte HeatingTime { get; set; }
        public virtual byte HeatingInterval { get; set; }
    }
}
