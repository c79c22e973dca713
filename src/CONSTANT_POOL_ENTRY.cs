/*
 * Base for stored constant pool entries; tag tells which subclass.
 */
namespace JavaDependencies
{
    class CONSTANT_POOL_ENTRY
    {
        public byte tag;
    }
}
