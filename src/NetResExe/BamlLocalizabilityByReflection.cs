using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup.Localizer;

namespace NetResExe {
    /// <summary>
    /// Resolves the localizability of BAML elements and properties by reflection over their types,
    /// with DefaultAttributes for whatever carries no attribute of its own.
    /// </summary>
    internal class BamlLocalizabilityByReflection : BamlLocalizabilityResolver {
        private Assembly[] assemblies;

        public BamlLocalizabilityByReflection(Assembly[] assemblies) {
            this.assemblies = assemblies ?? new Assembly[0];
        }

        public override ElementLocalizability GetElementLocalizability(string assembly, string className) {
            ElementLocalizability localizability = new ElementLocalizability();
            Type type = GetClass(assembly, className);
            if (type == null) {
                localizability.Attribute = DefaultAttributes.DefaultAttribute;
                return localizability;
            }
            localizability.Attribute = GetAttribute(type) ?? DefaultAttributes.GetDefaultAttribute(type);
            // Inline formatting such as Bold travels inside its parent's text under its short name.
            if (typeof(Inline).IsAssignableFrom(type)) {
                localizability.FormattingTag = type.Name;
            }
            return localizability;
        }

        public override LocalizabilityAttribute GetPropertyLocalizability(string assembly, string className, string property) {
            Type type = GetClass(assembly, className);
            for (Type owner = type; owner != null; owner = owner.BaseType) {
                // Declared members only, so a property hidden by a derived class is not ambiguous.
                PropertyInfo info = owner.GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (info != null) {
                    return GetAttribute(info) ?? DefaultAttributes.GetDefaultAttribute(info.PropertyType);
                }
            }
            // An attached property is known by its owner's static Get method.
            MethodInfo getter = type == null ? null : type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).FirstOrDefault(method => method.Name == "Get" + property);
            if (getter != null) {
                return GetAttribute(getter) ?? DefaultAttributes.GetDefaultAttribute(getter.ReturnType);
            }
            return DefaultAttributes.DefaultAttribute;
        }

        public override string ResolveFormattingTagToClass(string formattingTag) {
            // The tag may not have been handed out in this run, so it is looked up in every assembly.
            foreach (Assembly candidate in Candidates()) {
                foreach (Type type in GetTypes(candidate)) {
                    if (type.Name == formattingTag && typeof(Inline).IsAssignableFrom(type)) {
                        return type.FullName;
                    }
                }
            }
            return null;
        }

        public override string ResolveAssemblyFromClass(string className) {
            foreach (Assembly candidate in Candidates()) {
                if (candidate.GetType(className, false) != null) {
                    return candidate.FullName;
                }
            }
            return null;
        }

        private Type GetClass(string assembly, string className) {
            foreach (Assembly candidate in assemblies) {
                Type type = candidate.GetType(className, false);
                if (type != null) {
                    return type;
                }
            }
            try {
                // The AssemblyResolver installed with the parser finds the page's own assemblies.
                return Assembly.Load(assembly).GetType(className, false);
            } catch (Exception) {
                return null;
            }
        }

        private IEnumerable<Assembly> Candidates() {
            return assemblies.Concat(AppDomain.CurrentDomain.GetAssemblies());
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly) {
            try {
                return assembly.GetTypes();
            } catch (ReflectionTypeLoadException e) {
                return e.Types.Where(type => type != null);
            }
        }

        private static LocalizabilityAttribute GetAttribute(MemberInfo member) {
            return (LocalizabilityAttribute) Attribute.GetCustomAttribute(member, typeof(LocalizabilityAttribute), true);
        }
    }
}
