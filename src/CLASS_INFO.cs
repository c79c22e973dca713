namespace JavaDependencies
{
    /// <summary>
    /// The constant pool entry "CONSTANT_Class"
    /// </summary>
    class CLASS_INFO : CONSTANT_POOL_ENTRY
    {
        /// <summary>
        /// One-based constant pool index of the UTF8 entry that holds this class's name.
        /// </summary>
        public ushort name_index;
    }
}
