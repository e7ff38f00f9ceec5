/*
 * Names eight element kinds, from Nill through string and object collections.
 */
namespace TalmeRo.ApplicationManager.Common {
    public enum SupportedElementType {
        Nill,
        String,
        Boolean,
        Int,
        Version,
        StringArray,
        StringList,
        ObjectArray
    }
}
