/*
 * Pairs a Cuenta with fixed display text; ToString returns that text instead of describing the
 * Cuenta.
 */
using HomeManager.Models;

namespace HomeManager;

internal sealed class ComboCuentaVinculadaItem
{
    private readonly string _display;

    public ComboCuentaVinculadaItem(Cuenta cuenta, string display)
    {
        Cuenta = cuenta;
        _display = display;
    }

    public Cuenta Cuenta { get; }

    public override string ToString() => _display;
}
