/*
 * Contract for a disposable printer: one preparation step, then asynchronous print calls that take
 * a URL and return a bool.
 */
using System;
using System.Threading.Tasks;

namespace Melmeza.Shop.Totem.Business
{
    public interface IPrinter : IDisposable
    {
        void Prepare();
        Task<bool> print(string url);
        Task<bool> Print(string url);
        Task<bool> printDataUrl(string url);
    }
}
