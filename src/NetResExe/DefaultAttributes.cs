/*
 * DefaultAttributes supplies default LocalizabilityAttribute values looked up by key. Thirteen
 * primitive types map to one shared Unreadable attribute with category None. Any other value type
 * gets Inherit and Unmodifiable, and any other key gets plain Inherit. Every result is a new
 * object, so callers can change it without altering the shared table.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace NetResExe {
    internal class DefaultAttributes {
        /// <summary>
        /// Keys are usually Type objects, but the key type is object, so any key can be looked up.
        /// </summary>
        private static Dictionary<object, LocalizabilityAttribute> DefinedAttributes;

        static DefaultAttributes() {
            DefinedAttributes = new Dictionary<object, LocalizabilityAttribute>();
            // One instance is shared by all thirteen entries, so no change may ever be made to a
            // stored value.
            LocalizabilityAttribute unreadableAttribute = new LocalizabilityAttribute(LocalizationCategory.None);
            unreadableAttribute.Readability = Readability.Unreadable;
            LocalizabilityAttribute attribute = new LocalizabilityAttribute(LocalizationCategory.None);
            attribute.Modifiability = Modifiability.Unmodifiable;
            DefinedAttributes.Add(typeof(Boolean), unreadableAttribute);
            DefinedAttributes.Add(typeof(Byte), unreadableAttribute);
            DefinedAttributes.Add(typeof(SByte), unreadableAttribute);
            DefinedAttributes.Add(typeof(Char), unreadableAttribute);
            DefinedAttributes.Add(typeof(Decimal), unreadableAttribute);
            DefinedAttributes.Add(typeof(Double), unreadableAttribute);
            DefinedAttributes.Add(typeof(Single), unreadableAttribute);
            DefinedAttributes.Add(typeof(Int32), unreadableAttribute);
            DefinedAttributes.Add(typeof(UInt32), unreadableAttribute);
            DefinedAttributes.Add(typeof(Int64), unreadableAttribute);
            DefinedAttributes.Add(typeof(UInt64), unreadableAttribute);
            DefinedAttributes.Add(typeof(Int16), unreadableAttribute);
            DefinedAttributes.Add(typeof(UInt16), unreadableAttribute);
        }

        public static LocalizabilityAttribute GetDefaultAttribute(object type) {
            if (DefinedAttributes.ContainsKey(type)) {
                LocalizabilityAttribute from = null;
                DefinedAttributes.TryGetValue(type, out from);
                // A copy is built from the category, readability and modifiability of the stored
                // value. For typeof(Int32) this gives category None and Readability.Unreadable.
                LocalizabilityAttribute newAttribute = new LocalizabilityAttribute(from.Category);
                newAttribute.Readability = from.Readability;
                newAttribute.Modifiability = from.Modifiability;
                return newAttribute;
            } else if (type is Type && ((Type) type).IsValueType) {
                LocalizabilityAttribute attribute = new LocalizabilityAttribute(LocalizationCategory.Inherit);
                attribute.Modifiability = Modifiability.Unmodifiable;
                return attribute;
            } else {
                return new LocalizabilityAttribute(LocalizationCategory.Inherit);
            }
        }

        /// <summary>
        /// Each read returns a new Inherit attribute, so changing one result never affects another.
        /// </summary>
        internal static LocalizabilityAttribute DefaultAttribute {
            get {
                return new LocalizabilityAttribute(LocalizationCategory.Inherit);
            }
        }
    }
}
