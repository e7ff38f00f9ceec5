/*
 * Converts a value tree to StateData nodes and back. FromObject tags each value with a
 * SupportedElementType, keeps scalars in ElementValue and recurses into arrays and lists through
 * ChildElements. ToObject reads the same tags to rebuild typed values.
 */
namespace TalmeRo.ApplicationManager.Common {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public class StateData {
        public SupportedElementType ElementType { get; set; }
        public object ElementValue { get; set; }

        public static StateData FromObject(object value) {
            var data = new StateData();

            if (value == null) {
                data.ElementType = SupportedElementType.Nill;
                data.ElementValue = "null";
            }
            else if (value is string typedValue) {
                data.ElementType = SupportedElementType.String;
                data.ElementValue = typedValue;
            }
            else if (value is bool boolValue) {
                data.ElementType = SupportedElementType.Boolean;
                data.ElementValue = boolValue;
            }
            else if (value is int intValue) {
                data.ElementType = SupportedElementType.Int;
                data.ElementValue = intValue;
            }
            else if (value is Version verValue) {
                data.ElementType = SupportedElementType.Version;
                data.ElementValue = value.ToString();
            }
            else if (value is string[] typedArray) {
                data.ElementType = SupportedElementType.StringArray;
                data.ChildElements = typedArray.Select(x => StateData.FromObject(x)).ToList();
            }
            else if (value is List<string> typedList) {
                data.ElementType = SupportedElementType.StringList;
                data.ChildElements = typedList.Select(x => StateData.FromObject(x)).ToList();
            }
            else if (value is object[] complexArray) {
                data.ElementType = SupportedElementType.ObjectArray;
                data.ChildElements = complexArray.Select(x => StateData.FromObject(x)).ToList();
            }
            else {
                throw new NotSupportedException($"Unsupported type: {value?.GetType()}");
            }

            return data;
        }

        public object ToObject() {
            switch (this.ElementType) {
                case SupportedElementType.Nill:
                    return null;
                case SupportedElementType.String:
                    return this.ElementValue as string;
                case SupportedElementType.Int:
                    // Convert rather than a cast reads the value back whether ElementValue holds a
                    // boxed int or its text form, parsed with invariant culture.
                    return Convert.ToInt32(this.ElementValue, CultureInfo.InvariantCulture);
                case SupportedElementType.Boolean:
                    return Convert.ToBoolean(this.ElementValue, CultureInfo.InvariantCulture);
                case SupportedElementType.Version:
                    return Version.Parse((string)this.ElementValue);
                case SupportedElementType.StringArray:
                    // Null child nodes give null entries, and children of any other type also
                    // become null through the as string cast.
                    return this.ChildElements.Select(x => x?.ToObject() as string).ToArray();
                case SupportedElementType.StringList:
                    return this.ChildElements.Select(x => x?.ToObject() as string).ToList();
                case SupportedElementType.ObjectArray:
                    return this.ChildElements.Select(x => x?.ToObject()).ToArray();
                default:
                    throw new NotSupportedException($"Unsupported element type: {this.ElementType}");
            }
        }

        /// <summary>
        /// Starts empty, so scalar nodes carry an empty list and FromObject replaces it for arrays
        /// and lists.
        /// </summary>
        public List<StateData> ChildElements { get; set; } = new List<StateData>();
    }
}
