/*
 * Issues random tokens that stand for validated local model files, so that a token rather than a
 * disk path is what later gets resolved back to a file. Register normalizes and checks a path,
 * then stores it under a fresh token. TryResolve looks a token up and Revoke drops it. All three
 * share one dictionary guarded by a single lock, so they can be called from different threads,
 * such as the static server's connection handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SkpFastViewer2
{
    /// <summary>
    /// Maps random tokens to local model files. JS never passes arbitrary
    /// file:// URIs to native — only tokens handed back from openFileDialog.
    /// </summary>
    internal sealed class OpenFileRegistry
    {
        /// <summary>
        /// Guards every read and write of tokens_, since Register, TryResolve and Revoke may run on
        /// different threads.
        /// </summary>
        private readonly object gate_ = new object();
        private readonly Dictionary<string, string> tokens_ =
            new Dictionary<string, string>();

        /// <summary>
        /// Stores the normalized absolute path, not the caller's string. Each call mints a new
        /// token, so registering the same file twice yields two valid tokens.
        /// </summary>
        public string Register(string diskPath)
        {
            if (string.IsNullOrEmpty(diskPath)) throw new ArgumentException("diskPath 不能为空", "diskPath");
            var full = Path.GetFullPath(diskPath);
            if (!File.Exists(full)) throw new FileNotFoundException("文件不存在: " + full, full);
            if (!IsSupportedModel(full)) throw new ArgumentException("不支持的模型格式: " + full, "diskPath");

            var token = NewToken();
            lock (gate_) { tokens_[token] = full; }
            return token;
        }

        public bool TryResolve(string token, out string diskPath)
        {
            lock (gate_)
            {
                // Dictionary.TryGetValue throws on a null key, so callers must pass a non-null
                // token.
                return tokens_.TryGetValue(token, out diskPath);
            }
        }

        public void Revoke(string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            lock (gate_) { tokens_.Remove(token); }
        }

        /// <summary>
        /// Extension matching ignores case, so "a.SKP" passes. A path with no extension yields ""
        /// and is rejected.
        /// </summary>
        public static bool IsSupportedModel(string path)
        {
            if (path == null) return false;
            var ext = Path.GetExtension(path);
            return ext != null && SupportedExts.Contains(ext);
        }

        private static readonly HashSet<string> SupportedExts = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ".skp",
            ".3dm",
            ".obj",
            ".stl",
            ".gltf",
            ".glb",
            ".fbx",
            ".ply",
            ".dae",
            ".3ds",
            ".ifc",
            ".dwf",
            ".dwfx",
        };

        /// <summary>
        /// Turns 16 random bytes into 32 lowercase hex characters, because "x2" writes two digits
        /// per byte.
        /// </summary>
        private static string NewToken()
        {
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);
            var sb = new StringBuilder(32);
            foreach (var b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
