// Stand-in for Unity's WWW and AssetBundle. WWW loads http://, file:// and jar:file://APK!/assets/ addresses
// in the background. A stand-in bundle is a text file whose first line is "AssetBundle"; each further line
// "Root/child/grandchild=Component" (Image, Text, Button, or none) adds one object to the prefab "Root".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private static readonly HttpClient s_http = new HttpClient();
        private volatile bool m_done;
        private byte[] m_bytes;
        private string m_error;
        private AssetBundle m_assetBundle;
        private bool m_assetBundleRead;

        public WWW(string url)
        {
            this.url = url;
            Task.Run(Load);
        }

        public string url { get; }
        public bool isDone => m_done;
        public string error => m_done ? m_error : null;
        /// <summary>
        /// Only 0 or 1 here, where Unity also reports partial progress.
        /// </summary>
        public float progress => m_done ? 1 : 0;
        public byte[] bytes => m_bytes ?? new byte[0];
        public string text => Encoding.UTF8.GetString(bytes);

        public AssetBundle assetBundle
        {
            get
            {
                if (!m_assetBundleRead && m_done)
                {
                    m_assetBundle = AssetBundle.Read(bytes);
                    m_assetBundleRead = true;
                }
                return m_assetBundle;
            }
        }

        /// <summary>
        /// Empty here; Unity's Dispose stops the download and frees it.
        /// </summary>
        public void Dispose()
        {
        }

        private async Task Load()
        {
            try
            {
                m_bytes = await Fetch();
            }
            catch (Exception e)
            {
                m_error = e.Message;
            }
            m_done = true;
        }

        private async Task<byte[]> Fetch()
        {
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                using (HttpResponseMessage response = await s_http.GetAsync(url))
                {
                    if ((int)response.StatusCode >= 400)
                    {
                        throw new IOException((int)response.StatusCode + " " + response.ReasonPhrase);
                    }
                    return await response.Content.ReadAsByteArrayAsync();
                }
            }
            string path = url.Split('?')[0];
            if (path.StartsWith("jar:file://"))
            {
                string[] parts = path.Substring("jar:file://".Length).Split("!/", 2);
                using (ZipArchive apk = ZipFile.OpenRead(parts[0]))
                using (MemoryStream data = new MemoryStream())
                {
                    ZipArchiveEntry entry = apk.GetEntry(parts[1]) ?? throw new FileNotFoundException("no " + parts[1] + " in " + parts[0]);
                    using (Stream stream = entry.Open())
                    {
                        stream.CopyTo(data);
                    }
                    return data.ToArray();
                }
            }
            if (path.StartsWith("file://"))
            {
                return File.ReadAllBytes("/" + path.Substring("file://".Length).TrimStart('/'));
            }
            throw new NotSupportedException("unknown address: " + url);
        }
    }

    public class AssetBundle : Object
    {
        private readonly List<Object> m_assets = new List<Object>();

        internal static AssetBundle Read(byte[] data)
        {
            byte[] head = Encoding.ASCII.GetBytes("AssetBundle");
            if (data.Length < head.Length || !data.Take(head.Length).SequenceEqual(head))
            {
                return null;
            }
            AssetBundle bundle = new AssetBundle();
            string[] lines = Encoding.UTF8.GetString(data).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines.Skip(1))
            {
                string[] kv = line.Split('=');
                string[] names = kv[0].Split('/');
                GameObject root = bundle.m_assets.OfType<GameObject>().FirstOrDefault(go => go.name == names[0]);
                if (root == null)
                {
                    root = new GameObject(names[0], false);
                    bundle.m_assets.Add(root);
                }
                Transform current = root.transform;
                foreach (string name in names.Skip(1))
                {
                    Transform child = current.Find(name);
                    if (child == null)
                    {
                        child = new GameObject(name, false).transform;
                        child.SetParent(current, false);
                    }
                    current = child;
                }
                if (kv.Length > 1)
                {
                    current.gameObject.AddComponent(Type.GetType("UnityEngine.UI." + kv[1], true));
                }
            }
            return bundle;
        }

        public Object LoadAsset(string name)
        {
            return m_assets.FirstOrDefault(asset => asset.name == name);
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return m_assets.OfType<T>().ToArray();
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which frees the bundle and, when the argument is true,
        /// the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
        }
    }
}
