// Stand-in of the environment's utility library: the small helpers that the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>File access of the environment (it checks access rights there; here it is plain file access).</summary>
    public static class AuthFile
    {
        public static AuthFileStream OpenRead(string stPath) { return new AuthFileStream(stPath, FileMode.Open, FileAccess.Read); }
        public static bool Exists(string stPath) { return File.Exists(stPath); }
        public static void Delete(string stPath) { File.Delete(stPath); }
    }

    public class AuthFileStream : FileStream
    {
        public AuthFileStream(string stPath, FileMode mode) : base(stPath, mode) { }
        public AuthFileStream(string stPath, FileMode mode, FileAccess access) : base(stPath, mode, access) { }
    }

    public class LDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    public class LList<T> : List<T>
    {
        public LList(IEnumerable<T> items) : base(items) { }
    }

    public class LStringBuilder
    {
        private readonly StringBuilder _sb = new StringBuilder();
        public LStringBuilder Append(string st) { _sb.Append(st); return this; }
        public LStringBuilder Append(string st, int nStart, int nCount) { _sb.Append(st, nStart, nCount); return this; }
        public override string ToString() { return _sb.ToString(); }
    }

    public class ChunkedMemoryStream : MemoryStream
    {
        public ChunkedMemoryStream(byte[] data) : base(data ?? new byte[0], false) { }
    }

    /// <summary>Percent-escapes characters: Escape the given ones, EscapePathChars those a file name cannot hold; Unescape undoes one level.</summary>
    public static class EscapeHelper
    {
        private static readonly char[] s_pathChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        public static string Escape(string st, params char[] chars)
        {
            return EscapeWhere(st, c => chars.Contains(c));
        }

        public static string EscapePathChars(string st)
        {
            return EscapeWhere(st, c => c < ' ' || s_pathChars.Contains(c));
        }

        private static string EscapeWhere(string st, Func<char, bool> escape)
        {
            var sb = new StringBuilder();
            foreach (char c in st)
            {
                if (c == '%' || escape(c))
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string Unescape(string st)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < st.Length; i++)
            {
                if (st[i] == '%' && i + 2 < st.Length)
                {
                    sb.Append((char)Convert.ToInt32(st.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    sb.Append(st[i]);
                }
            }
            return sb.ToString();
        }
    }

    public static class GuidHelper
    {
        public enum UUIDVersion { NameBasedSHA1 = 5 }

        /// <summary>A name-based guid (RFC 4122) of a namespace guid and the given parts.</summary>
        public static Guid CreateNameBasedGuid(Guid namespaceGuid, Guid objectGuid, string stName, UUIDVersion version)
        {
            byte[] input = namespaceGuid.ToByteArray().Concat(objectGuid.ToByteArray()).Concat(Encoding.UTF8.GetBytes(stName ?? string.Empty)).ToArray();
            byte[] hash;
            using (HashAlgorithm algorithm = SHA1.Create())
                hash = algorithm.ComputeHash(input);
            byte[] bytes = hash.Take(16).ToArray();
            bytes[7] = (byte)((bytes[7] & 0x0F) | ((int)version << 4));
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
        }
    }

    public static class ReflectionHelper
    {
        public static bool CheckImplementsInterface(object obj, string stInterfaceFullName)
        {
            return obj != null && CheckImplementsInterface(obj.GetType(), stInterfaceFullName);
        }

        public static bool CheckImplementsInterface(Type type, string stInterfaceFullName)
        {
            return type != null && type.GetInterfaces().Any(i => i.FullName == stInterfaceFullName);
        }
    }

    /// <summary>A multicast delegate that holds its targets weakly; a target that was collected is skipped and dropped.</summary>
    public class WeakMulticastDelegate
    {
        private readonly List<KeyValuePair<WeakReference, System.Reflection.MethodInfo>> _targets = new List<KeyValuePair<WeakReference, System.Reflection.MethodInfo>>();

        public static WeakMulticastDelegate CombineUnique(WeakMulticastDelegate weak, Delegate handler)
        {
            weak = weak ?? new WeakMulticastDelegate();
            Remove(weak, handler);
            weak._targets.Add(new KeyValuePair<WeakReference, System.Reflection.MethodInfo>(new WeakReference(handler.Target), handler.Method));
            return weak;
        }

        public static WeakMulticastDelegate Remove(WeakMulticastDelegate weak, Delegate handler)
        {
            if (weak == null)
                return null;
            weak._targets.RemoveAll(t => t.Value == handler.Method && t.Key.Target == handler.Target);
            return weak._targets.Count == 0 ? null : weak;
        }

        public void Invoke(object sender, EventArgs e)
        {
            foreach (var target in _targets.ToList())
            {
                object obj = target.Key.Target;
                if (obj == null && !target.Value.IsStatic)
                    _targets.Remove(target);
                else
                    target.Value.Invoke(obj, new[] { sender, e });
            }
        }
    }
}

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>Hands out ids that are not in use yet; the used ids can be stored as a string and restored.</summary>
    public class DefaultUniqueIdGenerator
    {
        private readonly SortedSet<long> _used = new SortedSet<long>();

        public void Reset() { _used.Clear(); }

        public long GetNext(bool bMarkAsUsed)
        {
            long nId = _used.Count == 0 ? 1 : _used.Max + 1;
            if (bMarkAsUsed)
                _used.Add(nId);
            return nId;
        }

        public void Use(long nId) { _used.Add(nId); }
        public bool IsUsed(long nId) { return _used.Contains(nId); }

        public void RestoreFromString(string st)
        {
            Reset();
            foreach (string stId in (st ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                _used.Add(long.Parse(stId));
        }

        public string StoreToString() { return string.Join(",", _used); }
    }
}

namespace PELTELOR.ElreVia.Utilities
{
    public static class StatusCodes
    {
        public const int S_OK = 0;
    }
}
