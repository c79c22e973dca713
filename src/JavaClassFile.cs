/*
 * Reads a compiled Java class file and keeps just enough to name classes: the UTF-8 and class
 * entries of its constant pool plus the pool index of the class itself. The constructor parses the
 * whole file at once, walking every section in order because each is variable-length and
 * this_class sits after the constant pool. GetClassName follows this_class to a class entry and on
 * to its UTF-8 name. ReferencedBy is not filled here; callers append the classes that depend on
 * this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace JavaDependencies
{
    class JavaClassFile
    {
        private FileInfo _fileInfo;
        /// <summary>
        /// Slot i-1 holds constant pool index i; only UTF-8 (tag 1) and class (tag 7) entries are
        /// stored, every other slot stays null.
        /// </summary>
        public CONSTANT_POOL_ENTRY[] cp_entries = null;
        /// <summary>
        /// Classes found to depend on this one, appended by the dependency walk in Program.
        /// </summary>
        public List<JavaClassFile> ReferencedBy = new List<JavaClassFile>();
        /// <summary>
        /// Guards against a second parse; set on the first call from the constructor.
        /// </summary>
        private bool _parsed = false;
        /// <summary>
        /// Pool index of this class's own class entry, 1-based as in the file; valid only after
        /// parsing.
        /// </summary>
        ushort _thisClassIndex;

        public JavaClassFile(FileInfo fileInfo)
        {
            _fileInfo = fileInfo;
            ParseClassFile();
        }

        public FileInfo FileInfo
        {
            get
            {
                return _fileInfo;
            }
        }

        public string FullName
        {
            get
            {
                return _fileInfo.FullName;
            }
        }

        public string GetClassName()
        {
            // Both indexes are 1-based pool indexes, so 1 is subtracted to reach the array slot;
            // e.g. this_class 2 reads cp_entries[1]. The casts assume the file points at entries
            // of these kinds.
            CLASS_INFO thisClass = (CLASS_INFO)cp_entries[_thisClassIndex - 1];
            UTF8_INFO entry = (UTF8_INFO)cp_entries[thisClass.name_index - 1];
            // Decoded as ASCII, giving the internal form with slashes, e.g. "java/lang/String".
            string className = Encoding.ASCII.GetString(entry.bytes);
            return className;
        }

        /*
    ClassFile {
        u4             magic;							- 4 bytes
        u2             minor_version;					- 2 bytes
        u2             major_version;					- 2 bytes
        u2             constant_pool_count;				- 2 bytes
        cp_info        constant_pool[constant_pool_count-1]; - variable (constant_pool_count-1)
        u2             access_flags;					- 2 bytes
        u2             this_class;						- 2 bytes
        u2             super_class;						- 2 bytes
        u2             interfaces_count;				- 2 bytes
        u2             interfaces[interfaces_count];	    - variable
        u2             fields_count;					- 2 bytes
        field_info     fields[fields_count];			- variable; can be 0
        u2             methods_count;					- 2 bytes
        method_info    methods[methods_count];			- variable; can be 0
        u2             attributes_count;				- 2 bytes
        attribute_info attributes[attributes_count];	- variable; can be 0
    }
    */


        private void ParseClassFile()
        {
            // Returns at once if already parsed, so the constant pool is built only once per
            // object.
            if (_parsed)
            {
                return;
            }
            _parsed = true;
            // Opened read-only and closed when parsing ends, even when a read throws.
            using (FileStream streamReader = new FileStream(this.FullName, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(streamReader))
            {
                // Class files store multi-byte values big-endian while BinaryReader reads
                // little-endian, so each value is byte-swapped with HostToNetworkOrder on a
                // little-endian host. Magic and versions are read only to advance the stream.
                uint magic = (uint)IPAddress.HostToNetworkOrder(reader.ReadInt32());

                ushort minor_version = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());

                ushort major_version = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());

                // The stored count is one more than the number of entries because index 0 is
                // unused; a stored 20 gives 19 entries, pool indexes 1 to 19.
                ushort constant_pool_count = (ushort)(IPAddress.HostToNetworkOrder(reader.ReadInt16()) - 1);

                cp_entries = new CONSTANT_POOL_ENTRY[constant_pool_count];
                for (int i = 1; i <= constant_pool_count; i++)
                {
                    // The tag fixes how many bytes follow; every case must consume exactly those
                    // bytes or all later reads land mid-value.
                    Byte tag = reader.ReadByte(); //1 byte
                    switch (tag)
                    {
                        case 1:
                            UTF8_INFO utf8_info = new UTF8_INFO();
                            utf8_info.tag = tag;
                            utf8_info.length = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16()); //2 bytes
                            // The length is a byte count, not a character count.
                            utf8_info.bytes = reader.ReadBytes(utf8_info.length);
                            cp_entries[i - 1] = utf8_info;
                            break;
                        case 3:
                        case 4:
                            // Integer and float constants: four bytes, discarded.
                            uint cp_bytes = (uint)IPAddress.HostToNetworkOrder(reader.ReadInt32()); //4 bytes
                            break;
                        case 5:
                        case 6:
                            uint high_bytes = (uint)IPAddress.HostToNetworkOrder(reader.ReadInt32()); //4 bytes
                            uint low_bytes = (uint)IPAddress.HostToNetworkOrder(reader.ReadInt32()); //4 bytes
                            // Long and double constants occupy two pool indexes, so the loop skips
                            // the next one and leaves its slot null; e.g. a long at index 5 means
                            // the next entry is at 7.
                            i++;
                            break;
                        case 7:
                            CLASS_INFO class_info = new CLASS_INFO();
                            class_info.tag = tag;
                            // Index of the UTF-8 entry holding the class name, followed later by
                            // GetClassName and Program.
                            class_info.name_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16()); //2 bytes
                            cp_entries[i - 1] = class_info;
                            break;
                        case 8: //CONSTANT_String
                            ushort cp_info_name_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16()); //2 bytes
                            break;
                        case 9:  //CONSTANT_Fieldref
                        case 10: //CONSTANT_Methodref
                        case 11: //CONSTANT_InterfaceMethodref
                            ushort class_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                            ushort name_and_type_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                            break;
                        case 12: //CONSTANT_NameAndType
                            ushort name_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                            ushort descriptor_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                            break;
                        case 15://MethodHandle_info
                            Byte reference_kind = reader.ReadByte(); //1
                            ushort reference_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());  //2
                            break;
                        case 16://MethodType_info
                        case 19://Module_info
                        case 20://Package_info
                            ushort descriptor_index2 = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                            break;
                        case 17://Dynamic_info
                        case 18://InvokeDynamic_info
                            ushort bootstrap_method_attr_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                            ushort name_and_type_index2 = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                            break;
                    }
                }

                // Only this_class is kept; access flags and super_class are read just to advance.
                ushort access_flags = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());

                _thisClassIndex = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());

                ushort super_class = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());  //2 bytes

                ushort interfaces_count = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16()); //2 bytes
                for (int i = 0; i < interfaces_count; i++)
                {
                    // The values are discarded, so no byte swap is applied.
                    reader.ReadInt16(); //each indice of the interfaces array is 2 bytes long
                }

                ushort fields_count = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16()); //2 bytes
                for (int i = 0; i < fields_count; i++)
                {
                    /*
                    field_info {
                        u2             access_flags;
                        u2             name_index;
                        u2             descriptor_index;
                        u2             attributes_count;
                        attribute_info attributes[attributes_count];
                    }
                   */
                    ushort a_f = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    ushort n_i = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    ushort d_i = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    ushort a_c = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    // Each attribute carries a 4-byte length, so its body is skipped by reading
                    // that many bytes whatever its kind.
                    for (int ii = 0; ii < a_c; ii++)
                    {
                        ushort attribute_name_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                        uint attribute_length = (uint)IPAddress.HostToNetworkOrder(reader.ReadInt32());
                        byte[] info = reader.ReadBytes((int)attribute_length);
                    }
                }

                ushort methods_count = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16()); //2 bytes
                for (int i = 0; i < methods_count; i++)
                {
                    /*
                    method_info {
                              u2             access_flags;
                              u2             name_index;
                              u2             descriptor_index;
                              u2             attributes_count;
                              attribute_info attributes[attributes_count];
                            }
                    */
                    ushort a_f = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    ushort n_i = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    ushort d_i = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    ushort a_c = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    // Method attributes, including code, are skipped the same way as field
                    // attributes.
                    for (int ii = 0; ii < a_c; ii++)
                    {
                        ushort attribute_name_index = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                        uint attribute_length = (uint)IPAddress.HostToNetworkOrder(reader.ReadInt32());
                        byte[] info = reader.ReadBytes((int)attribute_length);
                    }
                }

                // Class-level attributes close the structure; reading them consumes the rest of
                // it.
                ushort attributes_count = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16()); //2 bytes
                for (int i = 0; i < attributes_count; i++)
                {
                    ushort a_n_i = (ushort)IPAddress.HostToNetworkOrder(reader.ReadInt16());
                    uint a_l = (uint)IPAddress.HostToNetworkOrder(reader.ReadInt32());
                    byte[] info = reader.ReadBytes((int)a_l);
                }
            }
        }
    
    }
}
