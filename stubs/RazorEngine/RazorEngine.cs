// Reemplazo del paquete RazorEngine, que ningún registro sirve aquí: solo los tipos y miembros que usa
// global.theme.cs. Analiza con System.Web.Razor 3 y compila en memoria con CodeDom.
using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using RazorEngine.Text;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Razor;
using System.Web.Razor.Generator;

namespace RazorEngine
{
    /// <summary>
    /// This stub has only CSharp, while RazorEngine's Language also has VisualBasic and uses it to
    /// choose the template language.
    /// </summary>
    public enum Language
    {
        CSharp
    }
}

namespace RazorEngine.Configuration
{
    public class TemplateServiceConfiguration
    {
        /// <summary>
        /// This stub never reads this flag. In RazorEngine, setting it makes a missing property on
        /// a dynamic model read as null instead of throwing.
        /// </summary>
        public bool AllowMissingPropertiesOnDynamic { get; set; }
        public Language Language { get; set; }
        public IEncodedStringFactory EncodedStringFactory { get; set; }
        public IReferenceResolver ReferenceResolver { get; set; }
        /// <summary>
        /// This stub never reads this setting and compiles to memory, with no temporary assembly
        /// files to lock.
        /// </summary>
        public bool DisableTempFileLocking { get; set; }
        public DefaultCachingProvider CachingProvider { get; set; }
        public Type BaseTemplateType { get; set; } = typeof(HtmlTemplateBase<>);
        public ISet<string> Namespaces { get; set; } = new HashSet<string> { "System", "System.Collections.Generic", "System.Linq" };
        /// <summary>
        /// This stub never reads Debug, so templates are compiled without debugging information,
        /// unlike RazorEngine with Debug set.
        /// </summary>
        public bool Debug { get; set; }
    }
}

namespace RazorEngine.Text
{
    public interface IEncodedStringFactory
    {
        /// <summary>
        /// This stub returns a plain string, while RazorEngine's factory returns an IEncodedString.
        /// </summary>
        string CreateEncodedString(object value);
    }

    public class RawStringFactory : IEncodedStringFactory
    {
        public string CreateEncodedString(object value) => $"{value}";
    }

    public class HtmlEncodedStringFactory : IEncodedStringFactory
    {
        public string CreateEncodedString(object value) => WebUtility.HtmlEncode($"{value}");
    }

    /// <summary>
    /// Texto que se escribe sin codificar
    /// </summary>
    public class RawString
    {
        private readonly string value;
        public RawString(string value) { this.value = value; }
        public override string ToString() => value;
    }
}

namespace RazorEngine.Compilation
{
    public class TypeContext
    {
        public string ClassName { get; set; }
    }
}

namespace RazorEngine.Compilation.ReferenceResolver
{
    public interface IReferenceResolver
    {
        IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies = null);
    }

    public class CompilerReference
    {
        private string file;
        public static CompilerReference From(string file) => new CompilerReference { file = file };
        public static CompilerReference From(Assembly assembly) => From(assembly.Location);
        public string GetFile() => file;
    }

    /// <summary>
    /// Los ensamblados cargados en el dominio que tienen archivo, más los pedidos
    /// </summary>
    public class UseCurrentAssembliesReferenceResolver : IReferenceResolver
    {
        public IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies = null)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.Location != "")
                .Select(CompilerReference.From)
                .Concat(includeAssemblies ?? Enumerable.Empty<CompilerReference>());
        }
    }
}

namespace RazorEngine.Templating
{
    public class DefaultCachingProvider
    {
        internal readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        /// <summary>
        /// This stub ignores the cleanup callback, while RazorEngine's provider uses it to register
        /// temporary files for deletion.
        /// </summary>
        public DefaultCachingProvider(Action<string> registerForCleanup)
        {
        }
    }

    /// <summary>
    /// ViewBag dinámico: un miembro que falta se lee como null
    /// </summary>
    public class DynamicViewBag : DynamicObject
    {
        private readonly IDictionary<string, object> values;
        public DynamicViewBag(IDictionary<string, object> values) { this.values = values ?? new Dictionary<string, object>(); }
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            values.TryGetValue(binder.Name, out result);
            return true;
        }
    }

    /// <summary>
    /// Parte del valor de un atributo: texto literal o código
    /// </summary>
    public class AttributeValue
    {
        public string Prefix { get; set; }
        public object Value { get; set; }
        public bool Literal { get; set; }

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> value)
            => new AttributeValue { Prefix = value.Item1.Item1, Value = value.Item2.Item1, Literal = value.Item3 };

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<string, int>, bool> value)
            => new AttributeValue { Prefix = value.Item1.Item1, Value = value.Item2.Item1, Literal = value.Item3 };
    }

    /// <summary>
    /// Base de las plantillas: lo que llama el código que genera Razor
    /// </summary>
    public abstract class TemplateBase
    {
        internal StringBuilder Output = new StringBuilder();
        internal Dictionary<string, Action> Sections = new Dictionary<string, Action>();
        internal IEncodedStringFactory Factory;
        internal TemplateBase Child;
        internal string Body;
        internal object ModelValue;
        public string Layout { get; set; }
        public dynamic ViewBag { get; internal set; }

        public abstract void Execute();

        public void WriteLiteral(string literal) => Output.Append(literal);

        public void Write(object value)
        {
            if (value != null)
                Output.Append(value is RawString ? value.ToString() : Factory.CreateEncodedString(value));
        }

        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params AttributeValue[] values)
        {
            WriteLiteral(prefix.Item1);
            foreach (var value in values)
            {
                WriteLiteral(value.Prefix);
                if (value.Literal)
                    WriteLiteral($"{value.Value}");
                else
                    Write(value.Value);
            }
            WriteLiteral(suffix.Item1);
        }

        public void DefineSection(string name, Action action) => Sections[name] = action;

        public RawString RenderBody() => new RawString(Body);

        public RawString RenderSection(string name, bool required = true)
        {
            if (Child == null || !Child.Sections.TryGetValue(name, out Action section))
            {
                if (required)
                    throw new InvalidOperationException($"Section not defined: {name}");
                return null;
            }
            var output = Child.Output;
            Child.Output = new StringBuilder();
            section();
            var html = Child.Output.ToString();
            Child.Output = output;
            return new RawString(html);
        }
    }

    public abstract class HtmlTemplateBase<T> : TemplateBase
    {
        public T Model => (T)ModelValue;
    }

    public class RazorEngineService : IDisposable
    {
        private TemplateServiceConfiguration config;
        private readonly Dictionary<string, string> sources = new Dictionary<string, string>();

        public static RazorEngineService Create(TemplateServiceConfiguration config) => new RazorEngineService { config = config };

        public void AddTemplate(string name, string source) => sources[name] = source;

        /// <summary>
        /// Compilar la plantilla en memoria a una clase que hereda de BaseTemplateType
        /// </summary>
        public void Compile(string name, Type modelType)
        {
            var baseType = config.BaseTemplateType;
            var baseName = baseType.FullName;
            if (baseType.IsGenericTypeDefinition)
                baseName = $"{baseName.Split('`')[0]}<{(modelType == null ? "dynamic" : modelType.FullName)}>";

            var context = new TypeContext { ClassName = "Template" + Guid.NewGuid().ToString("N") };
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = baseName,
                DefaultClassName = context.ClassName,
                DefaultNamespace = "RazorEngine.Dynamic",
                GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral", "WriteTo", "WriteLiteralTo", null, "DefineSection")
            };
            foreach (var item in config.Namespaces)
                host.NamespaceImports.Add(item);

            var code = new RazorTemplateEngine(host).GenerateCode(new StringReader(sources[name]));
            if (!code.Success)
                throw new InvalidOperationException(string.Join(Environment.NewLine, code.ParserErrors.Select(e => $"{name} {e.Location}: {e.Message}")));

            var include = new[] { typeof(Microsoft.CSharp.RuntimeBinder.Binder), typeof(DynamicObject), typeof(TemplateBase), baseType }.Select(t => CompilerReference.From(t.Assembly));
            var files = config.ReferenceResolver.GetReferences(context, include).Select(r => r.GetFile()).Distinct().ToArray();
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromDom(new CompilerParameters(files) { GenerateInMemory = true }, code.GeneratedCode);
            var errors = result.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
            if (errors.Any())
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors.Select(e => $"{name} ({e.Line},{e.Column}): {e.ErrorText}")));

            config.CachingProvider.Types[name] = result.CompiledAssembly.GetType($"RazorEngine.Dynamic.{context.ClassName}");
        }

        /// <summary>
        /// Ejecutar la plantilla y, si asigna Layout, la plantilla de ese nombre alrededor del resultado
        /// </summary>
        public string Run(string name, Type modelType, object model, DynamicViewBag viewBag)
        {
            TemplateBase child = null;
            string body = null;
            while (name != null)
            {
                if (!config.CachingProvider.Types.ContainsKey(name))
                    Compile(name, modelType);

                var template = (TemplateBase)Activator.CreateInstance(config.CachingProvider.Types[name]);
                template.Factory = config.EncodedStringFactory;
                template.ModelValue = model;
                template.ViewBag = viewBag;
                template.Child = child;
                template.Body = body;
                template.Execute();

                body = template.Output.ToString();
                child = template;
                name = template.Layout;
            }
            return body;
        }

        /// <summary>
        /// Soltar las plantillas y los tipos compilados que guarda el servicio
        /// </summary>
        public void Dispose()
        {
            sources.Clear();
            config.CachingProvider.Types.Clear();
        }
    }
}
