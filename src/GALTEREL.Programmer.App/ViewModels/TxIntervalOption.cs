/*
 * Pairs a TimeSpan value with its display text.
 */
using System;

namespace GALTEREL.Programmer.App.ViewModels;

public sealed record TxIntervalOption(TimeSpan Value, string Display)
{
    /// <summary>
    /// Controls calling ToString show Display, not the record's default text.
    /// </summary>
    public override string ToString() => Display;
}
