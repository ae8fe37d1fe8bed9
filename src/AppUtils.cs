/*
 * Supplies general-purpose containers and helpers. It includes fixed-size pooled arrays that hand
 * out and take back integer ids, a growable list and a binary min-heap, filtered directory copying
 * and URL opening, serializable string trees that are built into text only when read, and colour
 * maths. The pooled arrays keep a stack of free ids next to a public buffer, so callers index the
 * buffer with ids from CreateItem and must return them through ReleaseItem. FastList and MinHeap
 * grow by allocating a larger array and copying into it. GeneratedString subclasses nest inside
 * each other and are resolved recursively at ToString.
 */
using ColossalFramework;
using ColossalFramework.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ColossalFramework.Globalization;
using UnityEngine;

public class BitMaskAttribute : PropertyAttribute { }

public class CODebug : ColossalFramework.CODebugBase<LogChannel> { }

#region Array16<T>
/// <summary>
/// Pairs a fixed buffer with a stack of free ids. m_buffer is never touched here; callers index it
/// with ids taken from CreateItem.
/// </summary>
public class Array16<T>
{
    /// <summary>
    /// Fills the free stack with 1..arraySize-1 and then pushes 0 on top, so every slot starts
    /// free. For arraySize 4 the stack is [1,2,3,0] with count 4, and plain CreateItem then yields
    /// 0, 3, 2, 1 in that order. Sizes above 65536 wrap under the ushort cast.
    /// </summary>
    public Array16(uint arraySize)
    {
        m_size = arraySize;
        m_buffer = new T[arraySize];
        m_unusedCount = arraySize - 1;
        m_unusedItems = new ushort[arraySize];

        for (uint i = 1; i < arraySize; ++i)
        {
            m_unusedItems[i - 1] = (ushort)i;
        }

        m_unusedItems[m_unusedCount++] = 0;
    }

    /// <summary>
    /// Pops the top of the free stack in O(1) and returns false with item 0 once the stack is
    /// empty.
    /// </summary>
    public bool CreateItem(out ushort item)
    {
        if (m_unusedCount == 0)
        {
            item = 0;
            return false;
        }

        item = m_unusedItems[--m_unusedCount];
        return true;
    }

    /// <summary>
    /// Picks a random free slot and moves the last free entry into its place before shrinking the
    /// count. This keeps removal O(1) but changes the order that later plain pops follow.
    /// </summary>
    public bool CreateItem(out ushort item, ref ColossalFramework.Math.Randomizer r)
    {
        if (m_unusedCount == 0)
        {
            item = 0;
            return false;
        }

        int index = r.Int32(m_unusedCount);
        item = m_unusedItems[index];
        m_unusedItems[index] = m_unusedItems[--m_unusedCount];
        return true;
    }

    /// <summary>
    /// Only peeks at the id the next plain CreateItem would return. Returns 0 when none are free,
    /// which is the same as a real id 0, so check ItemCount when that matters.
    /// </summary>
    public ushort NextFreeItem()
    {
        if (m_unusedCount == 0)
        {
            return 0;
        }

        return m_unusedItems[m_unusedCount - 1];
    }

    /// <summary>
    /// Peeks at a random free entry without removing it or changing the stack.
    /// </summary>
    public ushort NextFreeItem(ref ColossalFramework.Math.Randomizer r)
    {
        if (m_unusedCount == 0)
        {
            return 0;
        }

        int index = r.Int32(m_unusedCount);
        return m_unusedItems[index];
    }

    /// <summary>
    /// Pushes the id with no duplicate check. An id released twice can be handed out twice, and a
    /// release while all ids are free writes past the array and throws IndexOutOfRangeException.
    /// </summary>
    public void ReleaseItem(ushort item)
    {
        m_unusedItems[m_unusedCount++] = item;
    }

    /// <summary>
    /// Empties the free stack, so CreateItem fails and ItemCount reports m_size until ids are
    /// released again.
    /// </summary>
    public void ClearUnused()
    {
        m_unusedCount = 0;
    }

    /// <summary>
    /// Counts ids in use as total minus free. Starts at 0 because the constructor frees every slot
    /// including 0.
    /// </summary>
    public uint ItemCount()
    {
        return m_size - m_unusedCount;
    }

    public uint m_size;
    public T[] m_buffer;

    private uint m_unusedCount;
    private ushort[] m_unusedItems;
}
#endregion

#region Array32<T>
/// <summary>
/// Same free-id stack scheme as Array16 but with uint ids, so there is no narrowing of arraySize.
/// </summary>
public class Array32<T>
{
    /// <summary>
    /// Leaves 0 on top of the stack, so the first plain CreateItem returns 0, followed by
    /// arraySize-1 downward.
    /// </summary>
    public Array32(uint arraySize)
    {
        m_size = arraySize;
        m_buffer = new T[arraySize];
        m_unusedCount = arraySize - 1;
        m_unusedItems = new uint[arraySize];

        for (uint i = 1; i < arraySize; ++i)
        {
            m_unusedItems[i - 1] = i;
        }

        m_unusedItems[m_unusedCount++] = 0;
    }

    public bool CreateItem(out uint item)
    {
        if (m_unusedCount == 0)
        {
            item = 0;
            return false;
        }

        item = m_unusedItems[--m_unusedCount];
        return true;
    }

    /// <summary>
    /// Swaps the last free entry into the chosen slot so the free ids stay packed in the first
    /// m_unusedCount entries.
    /// </summary>
    public bool CreateItem(out uint item, ref ColossalFramework.Math.Randomizer r)
    {
        if (m_unusedCount == 0)
        {
            item = 0;
            return false;
        }

        int index = r.Int32(m_unusedCount);
        item = m_unusedItems[index];
        m_unusedItems[index] = m_unusedItems[--m_unusedCount];
        return true;
    }

    public uint NextFreeItem()
    {
        if (m_unusedCount == 0)
        {
            return 0;
        }

        return m_unusedItems[m_unusedCount - 1];
    }

    public uint NextFreeItem(ref ColossalFramework.Math.Randomizer r)
    {
        if (m_unusedCount == 0)
        {
            return 0;
        }

        int index = r.Int32(m_unusedCount);
        return m_unusedItems[index];
    }

    /// <summary>
    /// Does no duplicate or overflow check, matching Array16.ReleaseItem.
    /// </summary>
    public void ReleaseItem(uint item)
    {
        m_unusedItems[m_unusedCount++] = item;
    }

    public void ClearUnused()
    {
        m_unusedCount = 0;
    }

    public uint ItemCount()
    {
        return m_size - m_unusedCount;
    }

    public uint m_size;
    public T[] m_buffer;

    private uint m_unusedCount;
    private uint[] m_unusedItems;
}
#endregion

#region Array8<T>
/// <summary>
/// Byte-id version of the free-id stack, and the only one without a randomized NextFreeItem. Sizes
/// above 256 wrap under the byte cast.
/// </summary>
public class Array8<T>
{
    /// <summary>
    /// Like the other pools, 0 ends on top of the stack and is handed out first.
    /// </summary>
    public Array8(uint arraySize)
    {
        m_size = arraySize;
        m_buffer = new T[arraySize];
        m_unusedCount = arraySize - 1;
        m_unusedItems = new byte[arraySize];

        for (uint i = 1; i < arraySize; ++i)
        {
            m_unusedItems[i - 1] = (byte)i;
        }

        m_unusedItems[m_unusedCount++] = 0;
    }

    public bool CreateItem(out byte item)
    {
        if (m_unusedCount == 0)
        {
            item = 0;
            return false;
        }

        item = m_unusedItems[--m_unusedCount];
        return true;
    }

    public bool CreateItem(out byte item, ref ColossalFramework.Math.Randomizer r)
    {
        if (m_unusedCount == 0)
        {
            item = 0;
            return false;
        }

        int index = r.Int32(m_unusedCount);
        item = m_unusedItems[index];
        m_unusedItems[index] = m_unusedItems[--m_unusedCount];
        return true;
    }

    public byte NextFreeItem()
    {
        if (m_unusedCount == 0)
        {
            return 0;
        }

        return m_unusedItems[m_unusedCount - 1];
    }

    /// <summary>
    /// Pushes without checks, so an extra release past arraySize entries throws.
    /// </summary>
    public void ReleaseItem(byte item)
    {
        m_unusedItems[m_unusedCount++] = item;
    }

    public void ClearUnused()
    {
        m_unusedCount = 0;
    }

    public uint ItemCount()
    {
        return m_size - m_unusedCount;
    }

    public uint m_size;
    public T[] m_buffer;

    private uint m_unusedCount;
    private byte[] m_unusedItems;
}
#endregion

#region FastList<T>
/// <summary>
/// A list whose buffer and count are public fields. Only entries below m_size are live, and the
/// buffer may be null until the first Add or capacity call.
/// </summary>
public class FastList<T>
{
    public FastList() { }

    /// <summary>
    /// Walks only the first m_size entries. A null buffer yields nothing instead of throwing.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        if (m_buffer != null)
        {
            int i = 0;
            while (i < m_size)
            {
                yield return m_buffer[i];
                ++i;
            }
        }
    }

    /// <summary>
    /// Checks against the buffer length, not m_size, so stale entries past the count can be read or
    /// written.
    /// </summary>
    public T this[int i]
    {
        get {
            return m_buffer[i];
        }
        set {
            m_buffer[i] = value;
        }
    }

    /// <summary>
    /// Shrinks the buffer to exactly m_size. When m_size is 0 this goes through SetCapacity's
    /// non-positive branch and the buffer becomes null.
    /// </summary>
    public void Trim()
    {
        SetCapacity(m_size);
    }

    /// <summary>
    /// Only grows and never shrinks. Calls at or below the current length, or with capacity 0,
    /// leave the buffer unchanged.
    /// </summary>
    public void EnsureCapacity(int capacity)
    {
        if ((capacity > 0) && ((m_buffer == null) || (capacity > m_buffer.Length)))
        {
            m_size = Mathf.Min(m_size, capacity);
            var buffer = new T[capacity];
            for (int i = 0; i < m_size; ++i)
            {
                buffer[i] = m_buffer[i];
            }
            m_buffer = buffer;
        }
    }

    /// <summary>
    /// Reallocates to exactly capacity and copies the surviving prefix, clamping m_size when
    /// shrinking. A capacity of zero or less drops the buffer entirely.
    /// </summary>
    public void SetCapacity(int capacity)
    {
        if (capacity > 0)
        {
            if ((m_buffer == null) || (capacity != m_buffer.Length))
            {
                m_size = Mathf.Min(m_size, capacity);
                var buffer = new T[capacity];
                for (int i = 0; i < m_size; ++i)
                {
                    buffer[i] = m_buffer[i];
                }
                m_buffer = buffer;
            }
        }
        else
        {
            m_buffer = null;
        }
    }

    /// <summary>
    /// Resets the count but keeps the buffer and its old contents, so references stay reachable
    /// until overwritten.
    /// </summary>
    public void Clear()
    {
        m_size = 0;
    }

    public void Release()
    {
        m_size = 0;
        m_buffer = null;
    }

    /// <summary>
    /// Grows to 32 first, then doubles: 32, 64, 128. Amortized append is O(1).
    /// </summary>
    public void Add(T item)
    {
        if ((m_buffer == null) || (m_size == m_buffer.Length))
        {
            SetCapacity(m_buffer == null ? 32 : Mathf.Max(m_buffer.Length << 1, 32));
        }
        m_buffer[m_size++] = item;
    }

    /// <summary>
    /// Removes only the first element equal under EqualityComparer&lt;T&gt;.Default and shifts the
    /// tail left. Does nothing if no match is found.
    /// </summary>
    public void Remove(T item)
    {
        if (m_buffer != null)
        {
            var comparer = EqualityComparer<T>.Default;

            for (int i = 0; i < m_size; ++i)
            {
                if (comparer.Equals(m_buffer[i], item))
                {
                    m_size--;
                    for (int j = i; j < m_size; ++j)
                    {
                        m_buffer[j] = m_buffer[j + 1];
                    }
                    // Clears the vacated last slot so it no longer holds a reference to the
                    // shifted element.
                    m_buffer[m_size] = default(T);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Bounds-checked only against m_size, so a negative index still throws from the array access.
    /// </summary>
    public void RemoveAt(int index)
    {
        if ((m_buffer != null) && (index < m_size))
        {
            m_size--;
            for (int i = index; i < m_size; ++i)
            {
                m_buffer[i] = m_buffer[i + 1];
            }
            m_buffer[m_size] = default(T);
        }
    }

    /// <summary>
    /// Returns the list's own buffer after trimming, not a copy. Later writes through the list show
    /// up in it, and an empty list returns null.
    /// </summary>
    public T[] ToArray()
    {
        Trim();
        return m_buffer;
    }

    public T[] m_buffer;
    public int m_size;
}
#endregion

#region MinHeap<T>
/// <summary>
/// Array-backed binary min-heap. The children of slot i live at 2i+1 and 2i+2, and slot 0 always
/// holds the smallest item under m_comparer.
/// </summary>
public class MinHeap<T>
{
    public MinHeap()
    {
        m_items = new T[32];
        m_comparer = Comparer<T>.Default;
    }

    public MinHeap(int initialCapacity)
    {
        m_items = new T[initialCapacity];
        m_comparer = Comparer<T>.Default;
    }

    public MinHeap(IComparer<T> comparer)
    {
        m_items = new T[32];
        m_comparer = comparer;
    }

    public MinHeap(int initialCapacity, IComparer<T> comparer)
    {
        m_items = new T[initialCapacity];
        m_comparer = comparer;
    }

    /// <summary>
    /// Doubles the array when full, then appends at the end and sifts the new item up.
    /// </summary>
    public void Insert(T item)
    {
        if (m_size == m_items.Length)
        {
            var newItems = new T[m_items.Length * 2];
            for (int i = 0; i < m_items.Length; ++i)
            {
                newItems[i] = m_items[i];
            }
            m_items = newItems;
        }

        m_items[m_size++] = item;
        HeapifyUp();
    }

    /// <summary>
    /// Requires Size &gt; 0, or m_items[-1] throws. Moves the last item to the root, clears its old
    /// slot and sifts it down.
    /// </summary>
    public T Extract()
    {
        T item = m_items[0];
        m_items[0] = m_items[m_size - 1];
        m_items[--m_size] = default(T);
        HeapifyDown();
        return item;
    }

    public int Size => m_size;

    /// <summary>
    /// Resets the count only, leaving old items in the array until overwritten.
    /// </summary>
    public void Clear()
    {
        m_size = 0;
    }

    private int LeftChildIndex(int parentIndex) { return 2 * parentIndex + 1; }

    private int RightChildIndex(int parentIndex) { return 2 * parentIndex + 2; }

    /// <summary>
    /// Integer division truncates toward zero, so ParentIndex(0) is 0.
    /// </summary>
    private int ParentIndex(int childIndex) {return (childIndex - 1) / 2; }

    private void Swap(ref T a, ref T b) { var temp = a; a = b; b = temp; }

    /// <summary>
    /// The LeftChildIndex(i) &gt; 0 test holds for every i &gt;= 0. The climb actually stops at the
    /// root because ParentIndex(0) is 0 and an item compared with itself gives 0, not less.
    /// </summary>
    private void HeapifyUp()
    {
        for (int i = m_size - 1;
            (LeftChildIndex(i) > 0) && (m_comparer.Compare(m_items[i], m_items[ParentIndex(i)]) < 0);
            i = ParentIndex(i))
        {
            Swap(ref m_items[i], ref m_items[ParentIndex(i)]);
        }
    }

    /// <summary>
    /// Steps to the smaller child, taking the left on ties, and stops only when that child is
    /// strictly greater. Equal keys are still swapped downward.
    /// </summary>
    private void HeapifyDown()
    {
        for (int i = 0; LeftChildIndex(i) < m_size;)
        {
            int min = LeftChildIndex(i);
            if ((RightChildIndex(i) < m_size) && (m_comparer.Compare(m_items[LeftChildIndex(i)], m_items[RightChildIndex(i)]) > 0))
            {
                min = RightChildIndex(i);
            }

            if (m_comparer.Compare(m_items[min], m_items[i]) > 0)
            {
                break;
            }

            Swap(ref m_items[min], ref m_items[i]);
            i = min;
        }
    }

    private int m_size;
    private T[] m_items;
    private IComparer<T> m_comparer;
}
#endregion

#region FileUtils
/// <summary>
/// Helpers for copying directories and opening URLs across platforms.
/// </summary>
public static class FileSystemUtils
{
    /// <summary>
    /// Wipes target before copying, so anything already there is lost. The callback sees
    /// forward-slash paths for both files and directories, and rejecting a directory skips its
    /// whole subtree. Each recursive call recreates its own target subfolder.
    /// </summary>
    public static void CopyDirectoryFiltered(string source, string target, System.Func<string, bool> includeCallback, bool recursive)
    {
        if (Directory.Exists(target))
        {
            Directory.Delete(target, true);
        }

        Directory.CreateDirectory(target);

        // Copy files.
        foreach (string filePath in Directory.GetFiles(source))
        {
            if (includeCallback(filePath.Replace("\\", "/")))
            {
                // File.Copy without overwrite is fine here because target was just emptied.
                File.Copy(NiceWinPath(filePath), NiceWinPath(Path.Combine(target, Path.GetFileName(filePath))));
            }
        }

        if (!recursive)
        {
            return;
        }

        // Copy sub-directories.
        foreach (string directoryPath in Directory.GetDirectories(source))
        {
            if (includeCallback(directoryPath.Replace("\\", "/")))
            {
                CopyDirectoryFiltered(directoryPath, Path.Combine(target, Path.GetFileName(directoryPath)), includeCallback, recursive);
            }
        }
    }

    // converts unity foreslashy path to windows path "c:/whatever/dir" -> "C:\whatever\dir"
    public static string NiceWinPath(string unityPath)
    {
        // unity to windows path
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
        {
            return unityPath.Replace("/", "\\");
        }
        else
        {
            return unityPath;
        }
    }

    /// <summary>
    /// Tries the platform overlay first, then the threaded opener on PC, and falls back to
    /// Application.OpenURL on other platforms.
    /// </summary>
    public static void OpenURLInOverlayOrBrowser(string url)
    {
        if (ColossalFramework.PlatformServices.PlatformService.IsOverlayEnabled())
        {
            ColossalFramework.PlatformServices.PlatformService.ActivateGameOverlayToWebPage(url);
        }
        else if (ColossalFramework.PlatformServices.PlatformService.platformType == ColossalFramework.PlatformServices.PlatformType.PC)
        {
            ColossalFramework.Utils.OpenUrlThreaded(url);
        }
        else
        {
            Application.OpenURL(url);
        }
    }
}
#endregion

#region GeneratedString
/// <summary>
/// A serializable tree of text pieces. Nothing is resolved until ToString, so locale lookups
/// reflect the language active when the string is read, not when it was built.
/// </summary>
public abstract class GeneratedString : ColossalFramework.IO.IDataContainer
{
    /// <summary>
    /// Stores a locale id, key and index and looks them up on every ToString.
    /// </summary>
    public class Locale : GeneratedString
    {
        public Locale() { }
        public Locale(string localeID) { m_localeID = localeID; }
        public Locale(string localeID, string localeKey) { m_localeID = localeID; m_localeKey = localeKey; }
        public Locale(string localeID, int localeIndex) { m_localeID = localeID; m_localeIndex = localeIndex; }
        public Locale(string localeID, string localeKey, int localeIndex) { m_localeID = localeID;m_localeKey = localeKey;  m_localeIndex = localeIndex; }

        public override object GetArg() { return ToString(); }
        public override string ToString() { return ColossalFramework.Globalization.Locale.Get(m_localeID, m_localeKey, m_localeIndex); }
        /// <summary>
        /// Write order must match Deserialize: id, key, index.
        /// </summary>
        public override void Serialize(ColossalFramework.IO.DataSerializer s) { s.WriteUniqueString(m_localeID); s.WriteUniqueString(m_localeKey);  s.WriteInt32(m_localeIndex); }
        public override void Deserialize(ColossalFramework.IO.DataSerializer s) { m_localeID = s.ReadUniqueString(); m_localeKey = s.ReadUniqueString();  m_localeIndex = s.ReadInt32(); }
        public override void AfterDeserialize(ColossalFramework.IO.DataSerializer s) { }

        private string m_localeID;
        private string m_localeKey;
        private int m_localeIndex;
    }

    public class Format : GeneratedString
    {
        public Format() { }
        /// <summary>
        /// Holds both the pattern and its arguments as GeneratedStrings, so either may be localized
        /// or nested.
        /// </summary>
        public Format(GeneratedString format, params GeneratedString[] args) { m_format = format; m_args = args; }

        public override object GetArg() { return ToString(); }
        /// <summary>
        /// Passes each argument through GetArg. Long and Float give their raw numbers, so format
        /// specifiers in the pattern apply to them, while the text-producing subclasses give
        /// strings.
        /// </summary>
        public override string ToString()
        {
            string format =  m_format.ToString();
            object[] args = new object[m_args.Length];
            for (int i = 0; i < m_args.Length; ++i)
            {
                args[i] = m_args[i].GetArg();
            }

            // format string might contain braces but we dont care as we are not using the functionality of the function
            return StringUtils.SafeFormat(format, args);
        }

        public override void Serialize(ColossalFramework.IO.DataSerializer s) { s.WriteObject(m_format); s.WriteObjectArray(m_args); }
        public override void Deserialize(ColossalFramework.IO.DataSerializer s) { m_format = s.ReadObject<GeneratedString>(); m_args = s.ReadObjectArray<GeneratedString>(); }
        public override void AfterDeserialize(ColossalFramework.IO.DataSerializer s) { }

        private GeneratedString m_format;
        private GeneratedString[] m_args;
    }

    /// <summary>
    /// Concatenates pieces with a separator that is itself a GeneratedString.
    /// </summary>
    public class Join : GeneratedString
    {
        public Join() { }
        public Join(GeneratedString separator, params GeneratedString[] value) { m_separator = separator; m_value = value; }

        public override object GetArg() { return ToString(); }
        /// <summary>
        /// Uses ToString, not GetArg, on every piece. For example, a separator String(", ") with
        /// Long(3) and Long(4) gives "3, 4".
        /// </summary>
        public override string ToString()
        {
            string separator = m_separator.ToString();

            string[] values = new string[m_value.Length];
            for (int i = 0; i < m_value.Length; ++i)
            {
                values[i] = m_value[i].ToString();
            }

            return string.Join(separator, values);
        }

        public override void Serialize(ColossalFramework.IO.DataSerializer s) { s.WriteObject(m_separator); s.WriteObjectArray(m_value); }
        public override void Deserialize(ColossalFramework.IO.DataSerializer s) { m_separator = s.ReadObject<GeneratedString>(); m_value = s.ReadObjectArray<GeneratedString>(); }
        public override void AfterDeserialize(ColossalFramework.IO.DataSerializer s) { }

        private GeneratedString m_separator;
        private GeneratedString[] m_value;
    }

    public class String : GeneratedString
    {
        public String() { }
        public String(string value) { m_value = value; }

        /// <summary>
        /// Returns the raw string so Format places it unchanged.
        /// </summary>
        public override object GetArg() { return m_value; }
        public override string ToString() { return m_value; }
        public override void Serialize(ColossalFramework.IO.DataSerializer s) { s.WriteUniqueString(m_value); }
        public override void Deserialize(ColossalFramework.IO.DataSerializer s) { m_value = s.ReadUniqueString(); }
        public override void AfterDeserialize(ColossalFramework.IO.DataSerializer s) { }

        private string m_value;
    }

    public class Long : GeneratedString
    {
        public Long() { }
        public Long(long value) { m_value = value; }

        public override object GetArg() { return m_value; }
        /// <summary>
        /// Converts with the current culture's default formatting.
        /// </summary>
        public override string ToString() { return m_value.ToString(); }
        public override void Serialize(ColossalFramework.IO.DataSerializer s) { s.WriteLong64(m_value); }
        public override void Deserialize(ColossalFramework.IO.DataSerializer s) { m_value = s.ReadLong64(); }
        public override void AfterDeserialize(ColossalFramework.IO.DataSerializer s) { }

        private long m_value;
    }

    public class Float : GeneratedString
    {
        public Float() { }
        public Float(float value) { m_value = value; }

        public override object GetArg() { return m_value; }
        /// <summary>
        /// Converts with default float formatting under the current culture.
        /// </summary>
        public override string ToString() { return m_value.ToString(); }
        public override void Serialize(ColossalFramework.IO.DataSerializer s) { s.WriteFloat(m_value); }
        public override void Deserialize(ColossalFramework.IO.DataSerializer s) { m_value = s.ReadFloat(); }
        public override void AfterDeserialize(ColossalFramework.IO.DataSerializer s) { }

        private float m_value;
    }

    public abstract object GetArg();
    public abstract void Serialize(ColossalFramework.IO.DataSerializer s);
    public abstract void Deserialize(ColossalFramework.IO.DataSerializer s);
    public abstract void AfterDeserialize(ColossalFramework.IO.DataSerializer s);

    /// <summary>
    /// Serializes in Memory mode with version 0. DeserializeFromByteArray reads the same layout
    /// back.
    /// </summary>
    public static byte[] SerializeToByteArray(GeneratedString obj)
    {
        var stream = new System.IO.MemoryStream();
        ColossalFramework.IO.DataSerializer.Serialize(stream, ColossalFramework.IO.DataSerializer.Mode.Memory, 0U, obj);
        return stream.ToArray();
    }

    public static GeneratedString DeserializeFromByteArray(byte[] array)
    {
        var stream = new System.IO.MemoryStream(array);
        return ColossalFramework.IO.DataSerializer.Deserialize<GeneratedString>(stream, ColossalFramework.IO.DataSerializer.Mode.Memory);
    }

    /// <summary>
    /// Array form of the byte round-trip, read back by DeserializeArrayFromByteArray.
    /// </summary>
    public static byte[] SerializeArrayToByteArray(GeneratedString[] obj)
    {
        var stream = new System.IO.MemoryStream();
        ColossalFramework.IO.DataSerializer.SerializeArray(stream, ColossalFramework.IO.DataSerializer.Mode.Memory, 0U, obj);
        return stream.ToArray();
    }

    public static GeneratedString[] DeserializeArrayFromByteArray(byte[] array)
    {
        var stream = new System.IO.MemoryStream(array);
        return ColossalFramework.IO.DataSerializer.DeserializeArray<GeneratedString>(stream, ColossalFramework.IO.DataSerializer.Mode.Memory);
    }
}
#endregion

public static class ColorUtils
{
    /// <summary>
    /// Blends in linear space and converts back to gamma. Black and white at t 0.5 give a linear
    /// 0.5, which returns as roughly 0.74 per channel instead of 0.5.
    /// </summary>
    public static Color LinearLerp(Color color1, Color color2, float t)
    {
        return Color.Lerp(color1.linear, color2.linear, t).gamma;
    }

    /// <summary>
    /// Interpolates linearly between neighbours in a one-dimensional colour strip. With size 4 and
    /// position 0.6, the scaled position is 2.4, so the result is 0.6 × colors[2] + 0.4 ×
    /// colors[3]. colors[floor + 1] is always read, so the array needs at least floor + 2 entries
    /// even when frac is 0.
    /// </summary>
    public static Color GetBilinearFilteredPixelColor(Color[] colors, float position, int size)
    {
        // Multiply by size to get the corresponding pixel to the position
        position *= size;

        // Get floored and frac part to interpolate
        int floor = (int)Mathf.Floor(position);
        float frac = position - floor;
        float inverseFrac = 1f - frac;

        // Interpolate pixel color
        Color pixelColor = (colors[floor] * inverseFrac) + (colors[floor + 1] * frac);
        return pixelColor;
    }

    /// <summary>
    /// Amount 0 keeps the colour and 1 gives full grey, with alpha always forced to 1. Pure red at
    /// amount 1 has luminance 0.3 and becomes (0.3, 0.3, 0.3).
    /// </summary>
    public static Color Desaturate(Color color, float amount)
    {
        // Use luminance value - https://www.w3.org/TR/AERT/#color-contrast
        var environmentColor = new Vector3(color.r, color.g, color.b);
        // Weights 0.3, 0.6 and 0.1 for red, green and blue sum to 1, so white stays white.
        float luminance = Vector3.Dot(environmentColor, new Vector3(0.3f, 0.6f, 0.1f));
        var environmentColor2 = (environmentColor * (1f - amount)) + ((new Vector3(luminance, luminance, luminance)) * amount);
        return new Color(environmentColor2.x, environmentColor2.y, environmentColor2.z, 1f);
    }
}
