// Stand-in for the game's core API (namespace Mafi: quantities, units, options), for running the mod here.
using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Value types for the game's units wrap a single int, float or double, and the int extensions
    /// in UnitsExtensions build them, for example 3.Seconds() gives 30 ticks. Percent.Apply widens
    /// to long before dividing, so 50% of 7 truncates to 3. Fix32 keeps 16 fractional bits, and
    /// FromFraction rounds to the nearest raw step. Option&lt;T&gt; created from null reports no
    /// value, and reading Value then throws. Log.Warning prefixes the message and writes it to
    /// standard error, and IsExternalInit lets records compile on older targets.
    /// </summary>
    internal static class IsExternalInit { }
}

namespace Mafi
{
    public readonly record struct Quantity(int Value)
    {
        public bool IsPositive => Value > 0;
        public bool IsNotPositive => Value <= 0;
        public static Quantity Zero => new Quantity(0);
        public Quantity ScaledBy(Percent percent) => new Quantity(percent.Apply(Value));
        public static Quantity operator +(Quantity a, Quantity b) => new Quantity(a.Value + b.Value);
        public static Quantity operator -(Quantity a, Quantity b) => new Quantity(a.Value - b.Value);
        public static Quantity Min(Quantity a, Quantity b) => a.Value <= b.Value ? a : b;
        public override string ToString() => Value.ToString();
    }

    /// <summary>Whole percent points: 100 is 100%.</summary>
    public readonly record struct Percent(int Points)
    {
        public static Percent Fifty => new Percent(50);
        public static Percent Hundred => new Percent(100);
        public int Apply(int value) => (int)((long)value * Points / 100);
        public float Apply(float value) => value * Points / 100f;
    }

    /// <summary>Game time in simulation ticks, ten a second.</summary>
    public readonly record struct Duration(int Ticks)
    {
        public const int TICKS_PER_SECOND = 10;
        public static Duration FromTicks(int ticks) => new Duration(ticks);
    }

    /// <summary>Fixed-point number with 16 fractional bits.</summary>
    public readonly record struct Fix32(int RawValue)
    {
        private const int ONE = 1 << 16;
        public static Fix32 One => new Fix32(ONE);
        public static Fix32 FromInt(int value) => new Fix32(value * ONE);
        public static Fix32 FromFraction(int numerator, int denominator) =>
            new Fix32((int)(((long)numerator * ONE + denominator / 2) / denominator));
        public int ToIntFloored() => RawValue >> 16;
        public static Fix32 operator +(Fix32 a, Fix32 b) => new Fix32(a.RawValue + b.RawValue);
        public static Fix32 operator -(Fix32 a, Fix32 b) => new Fix32(a.RawValue - b.RawValue);
        public static bool operator >=(Fix32 a, Fix32 b) => a.RawValue >= b.RawValue;
        public static bool operator <=(Fix32 a, Fix32 b) => a.RawValue <= b.RawValue;
    }

    public readonly record struct RelTile1f(float Value)
    {
        public RelTile1f ScaledBy(Percent percent) => new RelTile1f(percent.Apply(Value));
    }

    public readonly record struct RelTile3i(int X, int Y, int Z);

    public readonly record struct Vector2i(int X, int Y);

    public readonly record struct AngleDegrees1f(float Degrees);

    /// <summary>One of the four directions: 0 is +X, 1 is +Y, 2 is -X, 3 is -Y.</summary>
    public readonly record struct Direction90(int DirectionIndex);

    public readonly record struct ColorRgba(int Rgb, int A);

    public readonly record struct Electricity(int Kw);

    public readonly record struct Computing(int TFlops)
    {
        public static Computing Zero => new Computing(0);
        public static Computing FromTFlops(int tFlops) => new Computing(tFlops);
    }

    /// <summary>Unity points, the game's currency of influence.</summary>
    public readonly record struct Upoints(double Value);

    public readonly struct Option<T>
    {
        private readonly T m_value;
        public bool HasValue { get; }
        private Option(T value) { m_value = value; HasValue = value != null; }
        public static Option<T> None => default;
        public static Option<T> Create(T value) => new Option<T>(value);
        public T Value => HasValue ? m_value : throw new InvalidOperationException("Option has no value.");
        public T ValueOrNull => HasValue ? m_value : default;
    }

    public static class Option
    {
        public static Option<T> Some<T>(T value) => Option<T>.Create(value);
    }

    public static class UnitsExtensions
    {
        public static Percent Percent(this int points) => new Percent(points);
        public static Duration Seconds(this int seconds) => new Duration(seconds * Duration.TICKS_PER_SECOND);
        public static Duration Seconds(this double seconds) => new Duration((int)Math.Round(seconds * Duration.TICKS_PER_SECOND));
        public static Duration Minutes(this int minutes) => new Duration(minutes * 60 * Duration.TICKS_PER_SECOND);
        public static Electricity Kw(this int kw) => new Electricity(kw);
        public static Quantity Quantity(this int value) => new Quantity(value);
        public static Upoints Upoints(this double value) => new Upoints(value);
    }
}

namespace Mafi.Localization
{
    public readonly record struct LocStrFormatted(string Value)
    {
        public override string ToString() => Value;
    }

    public static class LocalizationExtensions
    {
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }
}

namespace Mafi
{
    /// <summary>The game's log, written to the standard error stream.</summary>
    public static class Log
    {
        public static void Warning(string message)
        {
            Console.Error.WriteLine("[Warning] " + message);
        }
    }
}
