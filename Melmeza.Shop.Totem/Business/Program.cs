/*
 * Turns each call to Upgrade, Reload or Reset into a true value pushed on its own Rx subject.
 * Callers subscribe through the matching DoUpgrade, DoReload and DoReset observables.
 */
using System.Reactive.Subjects;

namespace Melmeza.Shop.Totem.Business;

public class Program : IDisposable
{
    readonly Subject<bool> _upgradeModel = new();
    readonly Subject<bool> _reloadModel = new();
    readonly Subject<bool> _resetModel = new();

    public Program()
    {
        // The subjects are exposed only as IObservable, so subscribers can listen but cannot push
        // values themselves.
        DoUpgrade = _upgradeModel;
        DoReset = _resetModel;
        DoReload = _reloadModel;
    }

    public IObservable<bool> DoUpgrade { get; private set; }

    public IObservable<bool> DoReload { get; private set; }

    public IObservable<bool> DoReset { get; private set; }


    public void Upgrade()
    {
        _upgradeModel.OnNext(true);
    }
    
    public void Reload()
    {
        _reloadModel.OnNext(true);
    }
    
    public void Reset()
    {
        _resetModel.OnNext(true);
    }

    public void Dispose()
    {
    }
}
