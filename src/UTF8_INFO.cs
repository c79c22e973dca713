/*
 * Constant pool UTF-8 entry: byte count and raw name bytes.
 */
namespace JavaDependencies
{
    class UTF8_INFO : CONSTANT_POOL_ENTRY
    {
        public ushort length;
        public byte[] bytes;
    }
}
