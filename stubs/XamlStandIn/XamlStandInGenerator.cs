// XAML compile stand-in. The WinUI XAML compiler is a Windows program, so on other machines the
// program's XAML is compiled by this source generator instead. It exists only so CI compiles the
// program here; it is never what runs on Windows, where the real XAML compiler generates this code.
//
// For each .xaml with x:Class it emits the partial class with one field per x:Name / Name, an
// InitializeComponent that loads the XAML (Application.LoadComponent) and hooks each event
// attribute to its handler, and, for the Application, Main. A root or named element whose type
// does not resolve, and a {StaticResource}/{ThemeResource} key that neither the file, App.xaml
// nor the WinUI theme dictionary defines, are build errors, as they are for the real compiler.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace XamlStandIn;

[Generator(LanguageNames.CSharp)]
public sealed class XamlStandInGenerator : IIncrementalGenerator
{
    private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static readonly string[] WinUiNamespaces =
    {
        "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Shapes", "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Media",
        "Microsoft.UI.Xaml.Media.Animation", "Microsoft.UI.Xaml.Media.Imaging",
    };

    private static readonly Regex ResourceReference = new(@"^\{\s*(StaticResource|ThemeResource)\s+(?:ResourceKey\s*=\s*)?([^\s},]+)\s*\}$");
    private static readonly Regex KeyAttribute = new("x:Key=\"([^\"]+)\"");

    private static DiagnosticDescriptor Rule(string id, string title) =>
        new(id, title, "{0}", "XamlStandIn", DiagnosticSeverity.Error, isEnabledByDefault: true);

    private static readonly DiagnosticDescriptor BadXaml = Rule("XSI001", "XAML cannot be read");
    private static readonly DiagnosticDescriptor UnknownType = Rule("XSI002", "XAML type not found");
    private static readonly DiagnosticDescriptor UnknownResource = Rule("XSI003", "XAML resource key not found");

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider
            .Combine(context.AnalyzerConfigOptionsProvider)
            .Select((pair, ct) =>
            {
                var options = pair.Right.GetOptions(pair.Left);
                options.TryGetValue("build_metadata.AdditionalFiles.XamlStandInRole", out var role);
                return (Path: pair.Left.Path, Role: role ?? string.Empty, Text: pair.Left.GetText(ct)?.ToString() ?? string.Empty);
            })
            .Where(file => file.Role is "Xaml" or "ThemeKeys")
            .Collect();
        var projectDir = context.AnalyzerConfigOptionsProvider.Select((options, _) =>
            options.GlobalOptions.TryGetValue("build_property.MSBuildProjectDirectory", out var dir) ? dir : string.Empty);

        context.RegisterSourceOutput(files.Combine(projectDir).Combine(context.CompilationProvider), (spc, input) =>
        {
            var ((all, dir), compilation) = input;
            var parsed = new List<(string Path, XDocument Doc)>();
            var sharedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var file in all)
            {
                if (file.Role == "ThemeKeys")
                {
                    foreach (Match m in KeyAttribute.Matches(file.Text)) sharedKeys.Add(m.Groups[1].Value);
                    continue;
                }
                try
                {
                    var doc = XDocument.Parse(file.Text, LoadOptions.SetLineInfo);
                    parsed.Add((file.Path, doc));
                    if (doc.Root?.Name.LocalName == "Application")
                        foreach (var key in Keys(doc.Root)) sharedKeys.Add(key);
                }
                catch (XmlException e)
                {
                    spc.ReportDiagnostic(Diagnostic.Create(BadXaml, Location(file.Path, e.LineNumber), $"{file.Path}: {e.Message}"));
                }
            }
            foreach (var (path, doc) in parsed)
            {
                var root = doc.Root;
                var className = root?.Attribute(XName.Get("Class", XamlNs))?.Value;
                if (root is null || string.IsNullOrWhiteSpace(className)) continue;
                var emitter = new Emitter(compilation, spc, path, Relative(dir, path), sharedKeys);
                var source = emitter.Emit(root, className!);
                if (source is not null)
                    spc.AddSource(className!.Replace('.', '_') + ".g.cs", SourceText.From(source, Encoding.UTF8));
            }
        });
    }

    private static IEnumerable<string> Keys(XElement scope) =>
        scope.DescendantsAndSelf().Select(e => e.Attribute(XName.Get("Key", XamlNs))?.Value).Where(k => k is not null)!;

    private static string Relative(string dir, string path)
    {
        if (dir.Length == 0) return Path.GetFileName(path);
        var full = Path.GetFullPath(path);
        var root = Path.GetFullPath(dir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        return (full.StartsWith(root, StringComparison.Ordinal) ? full.Substring(root.Length) : Path.GetFileName(path)).Replace('\\', '/');
    }

    private static Location Location(string path, int line)
    {
        var position = new LinePosition(Math.Max(0, line - 1), 0);
        return Microsoft.CodeAnalysis.Location.Create(path, default, new LinePositionSpan(position, position));
    }

    private static Location Location(string path, XObject node) =>
        Location(path, node is IXmlLineInfo info && info.HasLineInfo() ? info.LineNumber : 0);

    private sealed class Emitter
    {
        private readonly Compilation _compilation;
        private readonly SourceProductionContext _context;
        private readonly string _path;
        private readonly string _resourcePath;
        private readonly HashSet<string> _sharedKeys;
        private readonly StringBuilder _fields = new();
        private readonly StringBuilder _body = new();
        private readonly HashSet<string> _fieldTargets = new(StringComparer.Ordinal) { "this" };
        private bool _failed;

        public Emitter(Compilation compilation, SourceProductionContext context, string path, string resourcePath, HashSet<string> sharedKeys)
        {
            _compilation = compilation;
            _context = context;
            _path = path;
            _resourcePath = resourcePath;
            _sharedKeys = sharedKeys;
        }

        public string? Emit(XElement root, string className)
        {
            var rootType = Resolve(root);
            if (rootType is null) return null;
            var isApplication = IsOrDerives(rootType, "Microsoft.UI.Xaml.Application");
            var isWindow = IsOrDerives(rootType, "Microsoft.UI.Xaml.Window");
            var localKeys = new HashSet<string>(Keys(root), StringComparer.Ordinal);
            Visit(root, rootType, "this", isWindow, localKeys, inTemplate: false);
            if (_failed) return null;

            var dot = className.LastIndexOf('.');
            var ns = dot < 0 ? null : className.Substring(0, dot);
            var name = className.Substring(dot + 1);
            var sb = new StringBuilder();
            sb.AppendLine("// <auto-generated>XAML compile stand-in (stubs/XamlStandIn) for " + _resourcePath + "</auto-generated>");
            sb.AppendLine("#nullable disable");
            if (ns is not null) sb.AppendLine("namespace " + ns + "\n{");
            sb.AppendLine($"    partial class {name} : {Global(rootType)}");
            sb.AppendLine("    {");
            sb.AppendLine("        private bool _contentLoaded;");
            sb.Append(_fields);
            sb.AppendLine();
            sb.AppendLine("        [global::System.Diagnostics.DebuggerNonUserCode]");
            sb.AppendLine("        public void InitializeComponent()");
            sb.AppendLine("        {");
            sb.AppendLine("            if (_contentLoaded) return;");
            sb.AppendLine("            _contentLoaded = true;");
            sb.AppendLine($"            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri(\"ms-appx:///{_resourcePath}\"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);");
            sb.Append(_body);
            sb.AppendLine("        }");
            if (!isApplication)
            {
                var scope = isWindow ? "(this.Content as global::Microsoft.UI.Xaml.FrameworkElement)" : "this";
                sb.AppendLine();
                sb.AppendLine($"        private object __FindName(string name) => {scope}?.FindName(name);");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine("#if !DISABLE_XAML_GENERATED_MAIN");
                sb.AppendLine("        [global::System.STAThread]");
                sb.AppendLine("        static void Main(string[] args)");
                sb.AppendLine("        {");
                sb.AppendLine("            global::WinRT.ComWrappersSupport.InitializeComWrappers();");
                sb.AppendLine("            global::Microsoft.UI.Xaml.Application.Start(p =>");
                sb.AppendLine("            {");
                sb.AppendLine("                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());");
                sb.AppendLine("                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);");
                sb.AppendLine($"                new {name}();");
                sb.AppendLine("            });");
                sb.AppendLine("        }");
                sb.AppendLine("#endif");
            }
            sb.AppendLine("    }");
            if (ns is not null) sb.AppendLine("}");
            return sb.ToString();
        }

        private void Visit(XElement element, INamedTypeSymbol type, string access, bool isWindowRoot, HashSet<string> keys, bool inTemplate)
        {
            CheckResources(element, keys);
            var nameAttribute = element.Attribute(XName.Get("Name", XamlNs)) ?? element.Attribute("Name");
            var target = access;
            if (nameAttribute is not null && !inTemplate)
            {
                var fieldName = nameAttribute.Value;
                var modifier = element.Attribute(XName.Get("FieldModifier", XamlNs))?.Value?.ToLowerInvariant() ?? "private";
                _fields.AppendLine($"        {modifier} {Global(type)} {fieldName};");
                if (access != "this")
                {
                    _body.AppendLine($"            {fieldName} = ({Global(type)})__FindName(\"{fieldName}\");");
                    target = "this." + fieldName;
                    _fieldTargets.Add(target);
                }
            }
            if (!inTemplate)
            {
                foreach (var attribute in element.Attributes().Where(a => a.Name.Namespace == XNamespace.None && !a.IsNamespaceDeclaration))
                {
                    if (FindEvent(type, attribute.Name.LocalName) is null) continue;
                    _body.AppendLine($"            {Cast(type, target)}.{attribute.Name.LocalName} += this.{attribute.Value};");
                }
            }

            var template = inTemplate || IsOrDerives(type, "Microsoft.UI.Xaml.FrameworkTemplate");
            var contentProperty = ContentProperty(type, isWindowRoot);
            var contentIndex = 0;
            foreach (var child in element.Elements())
            {
                var local = child.Name.LocalName;
                if (child.Name.Namespace == XamlNs) continue;
                if (local.Contains('.'))
                {
                    var propertyName = local.Substring(local.IndexOf('.') + 1);
                    var ownerType = Resolve(child, local.Substring(0, local.IndexOf('.')));
                    var index = 0;
                    foreach (var item in child.Elements())
                    {
                        if (item.Name.Namespace == XamlNs) continue;
                        var itemType = Resolve(item);
                        if (itemType is null) continue;
                        var path = PropertyAccess(type, target, ownerType, propertyName, index++);
                        Visit(item, itemType, path ?? "null", false, keys, template || path is null);
                    }
                    continue;
                }
                var childType = Resolve(child);
                if (childType is null) continue;
                var childAccess = contentProperty is null ? null : PropertyAccess(type, target, type, contentProperty, contentIndex);
                contentIndex++;
                Visit(child, childType, childAccess ?? "null", false, keys, template || childAccess is null);
            }
        }

        private string? PropertyAccess(INamedTypeSymbol type, string target, INamedTypeSymbol? ownerType, string property, int index)
        {
            var symbol = FindProperty(type, property);
            string value;
            if (symbol is not null)
                value = $"{Cast(type, target)}.{property}";
            else if (ownerType is not null && ownerType.GetMembers("Get" + property).OfType<IMethodSymbol>().FirstOrDefault(m => m.IsStatic) is { } getter)
                value = $"{Global(ownerType)}.{getter.Name}({Cast(type, target)})";
            else
                return null;
            var valueType = symbol?.Type ?? ownerType!.GetMembers("Get" + property).OfType<IMethodSymbol>().First().ReturnType;
            var enumerable = valueType.SpecialType != SpecialType.System_String && valueType.SpecialType != SpecialType.System_Object
                && valueType.AllInterfaces.Any(i => i.SpecialType == SpecialType.System_Collections_IEnumerable);
            return enumerable
                ? $"global::System.Linq.Enumerable.ElementAt(global::System.Linq.Enumerable.Cast<object>((global::System.Collections.IEnumerable){value}), {index})"
                : value;
        }

        private string Cast(INamedTypeSymbol type, string access) =>
            _fieldTargets.Contains(access) ? access : $"(({Global(type)}){access})";

        private void CheckResources(XElement element, HashSet<string> keys)
        {
            foreach (var attribute in element.Attributes())
            {
                var match = ResourceReference.Match(attribute.Value.Trim());
                if (!match.Success) continue;
                var key = match.Groups[2].Value;
                if (keys.Contains(key) || _sharedKeys.Contains(key)) continue;
                Report(UnknownResource, attribute, $"{Path.GetFileName(_path)}: resource key '{key}' ({match.Groups[1].Value}) is defined nowhere");
            }
        }

        private INamedTypeSymbol? Resolve(XElement element) => Resolve(element, element.Name.LocalName, element.Name.NamespaceName);

        private INamedTypeSymbol? Resolve(XElement element, string local) => Resolve(element, local, element.Name.NamespaceName);

        private INamedTypeSymbol? Resolve(XObject node, string local, string ns)
        {
            IEnumerable<string> candidates;
            if (ns == Presentation) candidates = WinUiNamespaces.Select(n => n + "." + local);
            else if (ns.StartsWith("using:", StringComparison.Ordinal)) candidates = new[] { ns.Substring(6) + "." + local };
            else if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal)) candidates = new[] { ns.Substring(14).Split(';')[0] + "." + local };
            else if (ns == XamlNs) return null;
            else candidates = Array.Empty<string>();
            foreach (var candidate in candidates)
                if (_compilation.GetTypeByMetadataName(candidate) is { } symbol) return symbol;
            Report(UnknownType, node, $"{Path.GetFileName(_path)}: XAML type '{local}' ({ns}) not found");
            return null;
        }

        private void Report(DiagnosticDescriptor rule, XObject node, string message)
        {
            _failed |= rule == UnknownType;
            _context.ReportDiagnostic(Diagnostic.Create(rule, XamlStandInGenerator.Location(_path, node), message));
        }

        private static string? ContentProperty(INamedTypeSymbol type, bool isWindowRoot)
        {
            if (isWindowRoot) return "Content";
            for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
                foreach (var attribute in t.GetAttributes())
                    if (attribute.AttributeClass?.Name == "ContentPropertyAttribute")
                        foreach (var argument in attribute.NamedArguments)
                            if (argument.Key == "Name" && argument.Value.Value is string name) return name;
            return null;
        }

        private static IEventSymbol? FindEvent(INamedTypeSymbol type, string name)
        {
            for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
                if (t.GetMembers(name).OfType<IEventSymbol>().FirstOrDefault() is { } e) return e;
            return null;
        }

        private static IPropertySymbol? FindProperty(INamedTypeSymbol type, string name)
        {
            for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
                if (t.GetMembers(name).OfType<IPropertySymbol>().FirstOrDefault() is { } p) return p;
            return null;
        }

        private static bool IsOrDerives(INamedTypeSymbol type, string fullName)
        {
            for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
                if (t.ToDisplayString() == fullName) return true;
            return false;
        }

        private static string Global(ITypeSymbol type) => type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
    }
}
