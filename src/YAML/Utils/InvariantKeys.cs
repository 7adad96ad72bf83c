/*
 * YAML type converters that read and write float, double, decimal and int with the invariant
 * culture, so a file gives the same numbers whatever the machine's locale; YamlHelper registers
 * all four on both builders. Reading falls back to treating a comma as the decimal point. An empty
 * or unreadable scalar becomes null for a nullable target and zero otherwise. YamlHelper also
 * quotes text for hand-written YAML and fills a loaded entry's null properties from a registered
 * one by reflection.
 */
using System;
using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.TypeInspectors;
using YamlDotNet.Serialization.ObjectFactories;

namespace WildHorses.YAML.Utils;

public class InvariantFloatConverter : IYamlTypeConverter
{
    /// <summary>
    /// Both float and float? route here, which is why ReadYaml checks the target type before
    /// returning null.
    /// </summary>
    public bool Accepts(Type type) => type == typeof(float) || type == typeof(float?);

    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        // Takes exactly one scalar event; a list or mapping in this place makes Consume throw.
        Scalar scalar = parser.Consume<Scalar>();
        if (string.IsNullOrEmpty(scalar.Value)) return type == typeof(float?) ? null : 0f;
        if (float.TryParse(scalar.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)) return result;
        // Second try with commas turned into dots: "1,5" fails the invariant parse, becomes "1.5"
        // and reads as 1.5. "1,000" likewise becomes 1.
        string normalized = scalar.Value.Replace(',', '.');
        if (float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return result;
        return type == typeof(float?) ? null : 0f;
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        // Null is written as an empty plain scalar, which ReadYaml turns back into null, or into
        // zero for a non-nullable target.
        if (value == null) emitter.Emit(new Scalar(null, null, "", ScalarStyle.Plain, true, false));
        else { float f = (float)value; emitter.Emit(new Scalar(null, null, f.ToString(CultureInfo.InvariantCulture), ScalarStyle.Plain, true, false)); }
    }
}

public class InvariantDoubleConverter : IYamlTypeConverter
{
    public bool Accepts(Type type) => type == typeof(double) || type == typeof(double?);

    /// <summary>
    /// Same rules as the float converter, applied to double.
    /// </summary>
    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        Scalar scalar = parser.Consume<Scalar>();
        if (string.IsNullOrEmpty(scalar.Value)) return type == typeof(double?) ? null : 0.0;
        if (double.TryParse(scalar.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)) return result;
        string normalized = scalar.Value.Replace(',', '.');
        if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return result;
        return type == typeof(double?) ? null : 0.0;
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        if (value == null) emitter.Emit(new Scalar(null, null, "", ScalarStyle.Plain, true, false));
        else { double d = (double)value; emitter.Emit(new Scalar(null, null, d.ToString(CultureInfo.InvariantCulture), ScalarStyle.Plain, true, false)); }
    }
}

public class InvariantDecimalConverter : IYamlTypeConverter
{
    public bool Accepts(Type type) => type == typeof(decimal) || type == typeof(decimal?);

    /// <summary>
    /// Same rules as the float converter, applied to decimal; NumberStyles.Float also allows
    /// exponents such as "1e2".
    /// </summary>
    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        Scalar scalar = parser.Consume<Scalar>();
        if (string.IsNullOrEmpty(scalar.Value)) return type == typeof(decimal?) ? null : 0m;
        if (decimal.TryParse(scalar.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal result)) return result;
        string normalized = scalar.Value.Replace(',', '.');
        if (decimal.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return result;
        return type == typeof(decimal?) ? null : 0m;
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        if (value == null) emitter.Emit(new Scalar(null, null, "", ScalarStyle.Plain, true, false));
        else { decimal d = (decimal)value; emitter.Emit(new Scalar(null, null, d.ToString(CultureInfo.InvariantCulture), ScalarStyle.Plain, true, false)); }
    }
}

public class InvariantIntConverter : IYamlTypeConverter
{
    public bool Accepts(Type type) => type == typeof(int) || type == typeof(int?);

    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        Scalar scalar = parser.Consume<Scalar>();
        if (string.IsNullOrEmpty(scalar.Value)) return type == typeof(int?) ? null : 0;
        if (int.TryParse(scalar.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)) return result;
        // A fractional value is parsed as float and cast, which cuts toward zero: "2.7" gives 2
        // and "-2.7" gives -2.
        if (float.TryParse(scalar.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float floatResult)) return (int)floatResult;
        return type == typeof(int?) ? null : 0;
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        if (value == null) emitter.Emit(new Scalar(null, null, "", ScalarStyle.Plain, true, false));
        else { int i = (int)value; emitter.Emit(new Scalar(null, null, i.ToString(CultureInfo.InvariantCulture), ScalarStyle.Plain, true, false)); }
    }
}

public static class YamlHelper
{
    /// <summary>
    /// The builders are returned unbuilt so callers can add a naming convention and other options
    /// first.
    /// </summary>
    public static SerializerBuilder CreateSerializerBuilder()
    {
        return new SerializerBuilder()
            .WithTypeConverter(new InvariantFloatConverter())
            .WithTypeConverter(new InvariantDoubleConverter())
            .WithTypeConverter(new InvariantDecimalConverter())
            .WithTypeConverter(new InvariantIntConverter());
    }

    public static DeserializerBuilder CreateDeserializerBuilder()
    {
        return new DeserializerBuilder()
            .WithTypeConverter(new InvariantFloatConverter())
            .WithTypeConverter(new InvariantDoubleConverter())
            .WithTypeConverter(new InvariantDecimalConverter())
            .WithTypeConverter(new InvariantIntConverter());
    }

    /// <summary>
    /// A text as a double-quoted YAML value, so that a colon or a hash in it is read back as
    /// written; null stays empty, which reads back as null.
    /// </summary>
    public static string Quote(string? value) => value == null ? "" : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Gives each value missing (null) from an entry read from a file the registered entry's value,
    /// inside nested settings too; lists and dictionaries count whole. True when anything was filled.
    /// </summary>
    public static bool FillMissing(object fromFile, object registered)
    {
        bool filled = false;
        // Walks the public properties of fromFile's runtime type and reads the same property from
        // registered.
        foreach (var property in fromFile.GetType().GetProperties())
        {
            object? value = property.GetValue(fromFile), registeredValue = property.GetValue(registered);
            // A registered null has nothing to give, so the file's value stays, whether or not it
            // is null.
            if (registeredValue == null) continue;
            if (value == null)
            {
                // For a class-typed property this stores the registered object itself, so both
                // entries then share it.
                property.SetValue(fromFile, registeredValue);
                filled = true;
            }
            else if (property.PropertyType.IsClass && value is not string && value is not System.Collections.IEnumerable)
            {
                // The or-assignment keeps the result true once any nested level has been filled.
                filled |= FillMissing(value, registeredValue);
            }
        }
        return filled;
    }
}
