// STAND-IN for the RTI Connext DDS .NET API: the filter and query expression language, a small recursive-descent parser.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Omg.Dds.Core;

namespace Rti.Dds.Core;

/// <summary>
/// A parsed expression: member names (dotted for nested members), = &lt;&gt; != &lt; &gt; &lt;= &gt;=, AND, OR, NOT, parentheses,
/// numbers, 'strings', TRUE/FALSE and %0, %1… parameters. Values compare as numbers when both sides are numeric,
/// enums by name or number, otherwise as strings.
/// </summary>
internal sealed class Expr
{
    delegate object? Node(object sample, IReadOnlyList<string> parameters);

    static readonly Regex Token = new(@"\G(?:(?<n>[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)|(?<s>'(?:[^']|'')*')|(?<p>%\d+)|(?<o><>|<=|>=|!=|[=<>()])|(?<i>[A-Za-z_][\w.]*))");
    static readonly ConcurrentDictionary<(Type, string), MemberInfo?> Members = new();
    static readonly string[] Keywords = { "AND", "OR", "NOT", "TRUE", "FALSE" };

    readonly string _text;
    readonly List<(char Kind, string Text)> _tokens = new();
    readonly List<string[]> _paths = new();
    readonly Node _root;
    int _pos;

    Expr(string text)
    {
        _text = text;
        for (int at = 0; at < text.Length;)
        {
            if (char.IsWhiteSpace(text[at])) { at++; continue; }
            var m = Token.Match(text, at);
            if (!m.Success) throw Bad($"unexpected character '{text[at]}' at {at}");
            var kind = "nspoi".First(k => m.Groups[k.ToString()].Success);
            if (kind == 'i' && Keywords.Contains(m.Value.ToUpperInvariant())) kind = 'k';
            _tokens.Add((kind, m.Value));
            at += m.Length;
        }
        if (_tokens.Count == 0) { _root = (_, _) => true; return; }
        _root = Or();
        if (_pos < _tokens.Count) throw Bad($"unexpected '{_tokens[_pos].Text}'");
    }

    internal static Expr Parse(string expression) => new(expression ?? throw new DdsException("Expression is null"));

    /// <summary>Whether the sample passes; a sample the expression cannot be evaluated on does not.</summary>
    internal bool Matches(object sample, IReadOnlyList<string> parameters)
    {
        try { return _root(sample, parameters) is true; }
        catch { return false; }
    }

    /// <summary>Throws when a member named in the expression does not exist on the sample type.</summary>
    internal void Validate(Type type)
    {
        foreach (var path in _paths)
        {
            var t = type;
            foreach (var name in path)
            {
                if (t == typeof(object) || t.IsInterface) break;
                var m = Member(t, name) ?? throw Bad($"'{t.Name}' has no member '{name}'");
                t = m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType;
            }
        }
    }

    DdsException Bad(string why) => new($"Invalid expression \"{_text}\": {why}");

    bool Accept(char kind, string text)
    {
        if (_pos >= _tokens.Count || _tokens[_pos].Kind != kind || !_tokens[_pos].Text.Equals(text, StringComparison.OrdinalIgnoreCase)) return false;
        _pos++;
        return true;
    }

    Node Or()
    {
        var l = And();
        while (Accept('k', "OR")) { var (a, b) = (l, And()); l = (s, p) => a(s, p) is true || b(s, p) is true; }
        return l;
    }

    Node And()
    {
        var l = Not();
        while (Accept('k', "AND")) { var (a, b) = (l, Not()); l = (s, p) => a(s, p) is true && b(s, p) is true; }
        return l;
    }

    Node Not()
    {
        if (Accept('k', "NOT")) { var a = Not(); return (s, p) => a(s, p) is not true; }
        if (Accept('o', "("))
        {
            var e = Or();
            return Accept('o', ")") ? e : throw Bad("')' expected");
        }
        // A comparison takes exactly two operands. Connext's SQL filter grammar also has BETWEEN,
        // LIKE and MATCH, and expressions using them fail to parse here.
        var left = Operand();
        if (_pos >= _tokens.Count || _tokens[_pos].Kind != 'o' || _tokens[_pos].Text is "(" or ")") return left;
        var op = _tokens[_pos++].Text;
        var right = Operand();
        return (s, p) => Compare(left(s, p), right(s, p), op);
    }

    Node Operand()
    {
        if (_pos >= _tokens.Count) throw Bad("operand expected at end");
        var (kind, text) = _tokens[_pos++];
        switch (kind)
        {
            case 'n': return (_, _) => text;
            case 's': var str = text[1..^1].Replace("''", "'"); return (_, _) => str;
            case 'p': var i = int.Parse(text[1..], CultureInfo.InvariantCulture); return (_, p) => Parameter(p, i);
            case 'k' when text.ToUpperInvariant() is "TRUE" or "FALSE": var b = text.ToUpperInvariant() == "TRUE"; return (_, _) => b;
            case 'i':
                var path = text.Split('.');
                if (path.Any(string.IsNullOrEmpty)) throw Bad($"bad member name '{text}'");
                _paths.Add(path);
                return (s, _) => Get(s, path);
            default: throw Bad($"unexpected '{text}'");
        }
    }

    static object Parameter(IReadOnlyList<string> p, int i)
    {
        var v = i < p.Count ? p[i] : throw new DdsException($"Parameter %{i} is not set");
        return v.Length >= 2 && v[0] == '\'' && v[^1] == '\'' ? v[1..^1].Replace("''", "'") : v;
    }

    static MemberInfo? Member(Type t, string name) => Members.GetOrAdd((t, name), k =>
    {
        var all = k.Item1.GetMember(k.Item2, MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
            .Where(m => m is FieldInfo || m is PropertyInfo { CanRead: true } p && p.GetIndexParameters().Length == 0).ToList();
        return all.FirstOrDefault(m => m.Name == k.Item2) ?? all.FirstOrDefault();
    });

    static object? Get(object? o, string[] path)
    {
        foreach (var name in path)
        {
            if (o is null) return null;
            var m = Member(o.GetType(), name) ?? throw new DdsException($"'{o.GetType().Name}' has no member '{name}'");
            o = m is PropertyInfo p ? p.GetValue(o) : ((FieldInfo)m).GetValue(o);
        }
        return o;
    }

    static bool Compare(object? a, object? b, string op) => Order(a, b) is int c && op switch
    {
        "=" => c == 0,
        "<>" or "!=" => c != 0,
        "<" => c < 0,
        ">" => c > 0,
        "<=" => c <= 0,
        _ => c >= 0,
    };

    static int? Order(object? a, object? b)
    {
        if (a is null || b is null) return a is null && b is null ? 0 : null;
        if (a is Enum ea) b = AsEnum(ea.GetType(), b);
        else if (b is Enum eb) a = AsEnum(eb.GetType(), a);
        if (Number(a) is double x && Number(b) is double y) return x.CompareTo(y);
        if (a is bool || b is bool) return Bool(a) is bool p && Bool(b) is bool q ? p.CompareTo(q) : null;
        return string.CompareOrdinal(Text(a), Text(b));
    }

    static object AsEnum(Type t, object v) => v is string s && Number(s) is null && Enum.TryParse(t, s, true, out var e) ? e! : v;

    static double? Number(object v) => v switch
    {
        bool or char => null,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
        Enum or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        _ => null,
    };

    static bool? Bool(object v) => v is bool b ? b : bool.TryParse(Text(v), out var r) ? r : null;

    static string Text(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString() ?? "";
}
