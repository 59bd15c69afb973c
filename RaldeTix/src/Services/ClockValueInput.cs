using System.Globalization;

namespace RaldeTix.Services;

/// <summary>
/// The custom clock value as the user types it: milliseconds with a decimal point and at most four
/// decimals, within 0.5000–1.0000 ms on the Windows 10 DPC path and 0.5000–15.6250 ms otherwise, the
/// bounds PendulumFramePolicy admits.
/// </summary>
internal static class ClockValueInput
{
    internal static bool TryParse(string text, bool experimental, out uint resolution100ns)
    {
        resolution100ns = 0;
        text = text.Trim();
        // No sign, exponent or group separator; "1.5" and "0.5000" pass, "1,5" and "0.50001" do not.
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var milliseconds)
            || text.IndexOf('.') is var dot && dot >= 0 && text.Length - dot - 1 > 4)
            return false;
        var value = milliseconds * 10000m;
        if (value < 5000m || value > (experimental ? 10000m : 156250m)) return false;
        resolution100ns = (uint)value;
        return true;
    }
}
