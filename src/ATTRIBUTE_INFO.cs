/*
 * Holds an attribute's name index, length and raw info bytes.
 */
using System;

namespace JavaDependencies
{
    class ATTRIBUTE_INFO
    {
        private ushort attribute_name_index;
        private ushort attribute_length;
        private Byte[] info;
    }
}
