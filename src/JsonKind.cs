/*
 * Tag for JsonValue nodes; it decides which JsonValue fields carry the value.
 */
namespace SelnoRen.AiProxy
{
    // ---- JSON 节点种类 ----
    internal enum JsonKind
    {
        Object,
        Array,
        String,
        Number,
        Bool,
        Null
    }
}
