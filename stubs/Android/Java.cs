// Stand-in for the Java types of Mono.Android (Java.Lang, Java.IO) that SocialCam calls.
using System;

namespace Java.Lang
{
    /// <summary>
    /// Base of every Android type; it also boxes the plain values handed to Android (ints, arrays, text).
    /// </summary>
    public class Object : IDisposable
    {
        internal readonly object Value;

        public Object()
        {
        }

        internal Object(object value)
        {
            Value = value;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public override string ToString() => Value?.ToString() ?? base.ToString();

        public static implicit operator Object(int value) => new Integer(value);

        public static implicit operator Object(Object[] value) => value == null ? null : new Object(value);
    }

    public sealed class Integer : Object
    {
        public Integer(int value) : base(value)
        {
        }
    }

    public sealed class Float : Object
    {
        Float(float value) : base(value)
        {
        }

        public static Float ValueOf(float value) => new Float(value);

        public int IntValue() => (int)(float)Value;
    }

    public sealed class Class : Object
    {
        Class(Type type) : base(type)
        {
        }

        public static Class FromType(Type type) => new Class(type);
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public static readonly string Separator = "/";

        readonly string path;

        public File(string path)
        {
            this.path = path;
        }

        public string AbsolutePath => System.IO.Path.GetFullPath(path);

        public bool Delete()
        {
            // A directory gives false here, while Java's File.delete also removes an empty
            // directory; a file that cannot be deleted throws here instead of giving false.
            if (!System.IO.File.Exists(path))
                return false;
            System.IO.File.Delete(path);
            return true;
        }
    }
}
