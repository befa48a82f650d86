using System.Collections.Generic;
using System.Linq;

namespace SocialCam.ViewModels
{
    /// <summary>
    /// The pictures' URLs on the image server (keys) and their files on this phone (values).
    /// </summary>
    public class UrlPathMap
    {
        private readonly Dictionary<string, string> map = new Dictionary<string, string>();

        public void Add(string url, string devicePath)
        {
            lock (map)
                map[url] = devicePath;
        }

        public void Update(string url, string devicePath)
        {
            Add(url, devicePath);
        }

        /// <summary>
        /// isKey tells whether item is a URL or a device path.
        /// </summary>
        public bool Contains(string item, bool isKey)
        {
            lock (map)
                return item != null && (isKey ? map.ContainsKey(item) : map.ContainsValue(item));
        }

        public void Remove(string item, bool isKey)
        {
            lock (map)
            {
                var url = isKey ? item : GetKey(item);
                if (url != null)
                    map.Remove(url);
            }
        }

        /// <summary>
        /// The URL of the file at devicePath, or null.
        /// </summary>
        public string GetKey(string devicePath)
        {
            lock (map)
                return map.FirstOrDefault(p => p.Value == devicePath).Key;
        }
    }
}
