/*
 * Holds one array of a fixed element type backed by a file. The Data getter loads the array from
 * the file on first access and then keeps it cached. The setter writes a new array to the file and
 * then caches it. Both accessors switch on typeof(T) to pick the matching FileUtils routine, so
 * only float, ushort, bool, string, byte, double, int, int[] and long elements are handled, and
 * any other T throws on first use. Nullify drops only the cache, so a later get reloads from the
 * file. PrependPath changes which file later reads and writes use.
 */
using System;
using System.IO;
using BaseLibS.Util;

// this class stores data on disk and reads it back lazily when it is not already in memory
namespace DorleRaLibS.Data {
    public class PersistentArray<T> {
        private string path;
        /// <summary>
        /// Cached contents; null means not loaded yet, so the getter goes back to the file.
        /// </summary>
        private T[] data;
        /// <summary>
        /// Serializes the load-and-cache step and the file write, so two callers can't fill the
        /// cache from the file at the same time.
        /// </summary>
        private readonly object locker = new object();

        public PersistentArray(string path) {
            this.path = path;
        }

        public T[] Data {
            get {
                lock (locker) {
                    if (data == null) {
                        // A missing file is not an error: the getter then returns null and tries
                        // again on the next access.
                        if (File.Exists(path)) {
                            BinaryReader reader = FileUtils.GetBinaryReader(path);
                            // The cast with as works because each branch makes T[] exactly the
                            // array type its reader returns; for T equal to int[], the result is a
                            // jagged int[][].
                            if (typeof(T) == typeof(float)) {
                                data = FileUtils.ReadFloatArray(reader) as T[];
                            } else if (typeof(T) == typeof(UInt16)) {
                                data = FileUtils.ReadUshortArray(reader) as T[];
                            } else if (typeof(T) == typeof(bool)) {
                                data = FileUtils.ReadBooleanArray(reader) as T[];
                            } else if (typeof(T) == typeof(string)) {
                                data = FileUtils.ReadStringArray(reader) as T[];
                            } else if (typeof(T) == typeof(byte)) {
                                data = FileUtils.ReadByteArray(reader) as T[];
                            } else if (typeof(T) == typeof(double)) {
                                data = FileUtils.ReadDoubleArray(reader) as T[];
                            } else if (typeof(T) == typeof(Int32)) {
                                data = FileUtils.ReadInt32Array(reader) as T[];
                            } else if (typeof(T) == typeof(Int32[])) {
                                data = FileUtils.Read2DInt32Array(reader) as T[];
                            } else if (typeof(T) == typeof(Int64)) {
                                data = FileUtils.ReadInt64Array(reader) as T[];
                            } else {
                                throw new Exception("Class PersistentArray does not know how to read data of type " + typeof(T));
                            }
                            reader.Close();
                        }
                    }
                    return data;
                }
            }
            set {
                lock (locker) {
                    // A null value writes nothing and leaves any existing file as it is, but the
                    // cache is still set to null below, so the next get reloads the file's
                    // contents.
                    if (value != null) {
                        BinaryWriter writer = FileUtils.GetBinaryWriter(path);
                        if (typeof(T) == typeof(float)) {
                            FileUtils.Write(value as float[], writer);
                        } else if (typeof(T) == typeof(double)) {
                            FileUtils.Write(value as double[], writer);
                        } else if (typeof(T) == typeof(UInt16)) {
                            FileUtils.Write(value as UInt16[], writer);
                        } else if (typeof(T) == typeof(bool)) {
                            FileUtils.Write(value as bool[], writer);
                        } else if (typeof(T) == typeof(string)) {
                            FileUtils.Write(value as string[], writer);
                        } else if (typeof(T) == typeof(byte)) {
                            FileUtils.Write(value as byte[], writer);
                        } else if (typeof(T) == typeof(double)) {
                            FileUtils.Write(value as double[], writer);
                        } else if (typeof(T) == typeof(Int32)) {
                            FileUtils.Write(value as Int32[], writer);
                        } else if (typeof(T) == typeof(Int32[])) {
                            FileUtils.Write(value as Int32[][], writer);
                        } else if (typeof(T) == typeof(Int64)) {
                            FileUtils.Write(value as Int64[], writer);
                        } else {
                            throw new Exception("Class PersistentArray does not know how to write data of type " + typeof(T));
                        }
                        writer.Close();
                    }
                }
                data = value;
            }
        }

        public void PrependPath(string basePath) {
            // Plain string concatenation, so basePath must end with its own directory separator,
            // and each call prepends it again.
            path = basePath + path;
        }

        public void Nullify() {
            data = null;
        }

        /// <summary>
        /// Clears the path as well as the cache, so afterwards the object has no file to read from
        /// or write to.
        /// </summary>
        public void Dispose() {
            path = null;
            data = null;
        }
    }
}
