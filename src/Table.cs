/*
 * Wraps a native table handle so that C# code can read and write entries by string key or by
 * integer index. Each getter first asks LibAgent for the entry's type code and then calls the
 * matching typed getter. Each setter picks its native call from the runtime type of the value.
 * Dispose passes the handle to drop_table and then zeroes it.
 */
using System;
using System.Text;

namespace Fennevio.AppProtect
{
    public class Table : IDisposable
    {
        // type codes of get_type / geti_type
        private const int TypeNil = 0;
        private const int TypeBoolean = 1;
        private const int TypeNumber = 2;
        private const int TypeString = 3;
        private const int TypeTable = 4;

        /// <summary>
        /// This is internal so that Transaction and other Table instances can hand the handle to
        /// LibAgent, as set_table and run_hook do.
        /// </summary>
        internal nint pointer;

        internal Table(nint pointer)
        {
            this.pointer = pointer;
        }

        public object this[string key]
        {
            get
            {
                // Any type code outside 1 to 4, TypeNil included, falls to the default case and
                // reads as null.
                switch (LibAgent.get_type(pointer, key))
                {
                    case TypeBoolean:
                        return LibAgent.get_boolean(pointer, key);
                    case TypeNumber:
                        return LibAgent.get_number(pointer, key);
                    case TypeString:
                        return LibAgent.get_string(pointer, key);
                    case TypeTable:
                        // Each read of a table entry wraps the returned pointer in a new Table, so
                        // two reads of one entry give two distinct wrappers.
                        return new Table(LibAgent.get_table(pointer, key));
                    default:
                        return null;
                }
            }
            set
            {
                switch (value)
                {
                    case null:
                        LibAgent.set_nil(pointer, key);
                        break;
                    case bool b:
                        LibAgent.set_boolean(pointer, key, b);
                        break;
                    case string s:
                        // Strings are sent as UTF-8 bytes with an explicit byte count. For
                        // example, "ü" is one char but two bytes.
                        var bytes = Encoding.UTF8.GetBytes(s);
                        LibAgent.set_string(pointer, key, bytes, (nuint)bytes.Length);
                        break;
                    case Table t:
                        LibAgent.set_table(pointer, key, t.pointer);
                        break;
                    default:
                        LibAgent.set_number(pointer, key, Convert.ToDouble(value));
                        break;
                }
            }
        }

        /// <summary>
        /// This mirrors the key indexer through the geti_ and seti_ calls. The tests use indices
        /// starting at 0.
        /// </summary>
        public object this[int index]
        {
            get
            {
                switch (LibAgent.geti_type(pointer, index))
                {
                    case TypeBoolean:
                        return LibAgent.geti_boolean(pointer, index);
                    case TypeNumber:
                        return LibAgent.geti_number(pointer, index);
                    case TypeString:
                        return LibAgent.geti_string(pointer, index);
                    case TypeTable:
                        return new Table(LibAgent.geti_table(pointer, index));
                    default:
                        return null;
                }
            }
            set
            {
                switch (value)
                {
                    case null:
                        LibAgent.seti_nil(pointer, index);
                        break;
                    case bool b:
                        LibAgent.seti_boolean(pointer, index, b);
                        break;
                    case string s:
                        var bytes = Encoding.UTF8.GetBytes(s);
                        LibAgent.seti_string(pointer, index, bytes, (nuint)bytes.Length);
                        break;
                    case Table t:
                        LibAgent.seti_table(pointer, index, t.pointer);
                        break;
                    default:
                        LibAgent.seti_number(pointer, index, Convert.ToDouble(value));
                        break;
                }
            }
        }

        /// <summary>
        /// The tests expect a Count of 5 after five entries are written, one of which is nil.
        /// </summary>
        public int Count { get { return (int)LibAgent.len(pointer); } }

        public override string ToString()
        {
            return LibAgent.debug(pointer);
        }

        public void Dispose()
        {
            LibAgent.drop_table(pointer);
            // Once the field is zeroed, a later call hands zero to LibAgent instead of the dropped
            // handle.
            pointer = IntPtr.Zero;
        }
    }
}
