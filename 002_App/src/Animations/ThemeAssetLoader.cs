/*
 * Loads theme image files from disk as native textures, caches their pixel sizes, and draws them
 * either as overlays or as runtime sprite textures. RegisterTheme resolves the theme directory
 * that ResolvePath uses for every later relative path. Until it has run, paths resolve against a
 * folder under the working directory. QueueTheme fills a deduplicated queue of absolute paths, and
 * ProcessQueue drains it, loading at most one texture per call, warming it up with a tiny draw,
 * and logging a single summary once the queue is empty. Texture ids, failed paths, per-image sizes
 * and per-directory maximum sizes live in case-insensitive caches shared by the preload and render
 * paths.
 */
using System;
using System.IO;
using System.Reflection;

using System.Collections.Generic;

using GTA;
using GTA.Native;
using GTA.UI;
using LemonUI.Menus;
using Localization;
using RadialMenuUI;


#nullable enable
namespace Animations
{
    internal sealed class ThemeAssetLoader
    {
        /// <summary>
        /// Maps an absolute path to the id returned by Codes.CreateTexture. Only non-negative ids
        /// are stored, so a key being present means the texture is loaded.
        /// </summary>
        private readonly Dictionary<string, int> textureIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds width/height pairs read from PNG headers. Only successful reads are cached, so a
        /// file whose header can't be read is read again on every call.
        /// </summary>
        private readonly Dictionary<string, int[]> imageSizes = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a directory to the largest width and the largest height among its PNG files. The
        /// two are taken independently, so the pair need not match any single file.
        /// </summary>
        private readonly Dictionary<string, int[]> directoryMaxSizes = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds paths that were missing or whose texture creation returned a negative id. They are
        /// never retried by this instance.
        /// </summary>
        private readonly HashSet<string> failedTextures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds theme id plus directory keys, so registering the same theme again skips the file
        /// check and log.
        /// </summary>
        private readonly HashSet<string> registeredThemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly Queue<string> pendingTextures = new Queue<string>();

        /// <summary>
        /// Keeps every path ever enqueued, including ones already dequeued, so a path is queued at
        /// most once per instance, even across several QueueTheme calls.
        /// </summary>
        private readonly HashSet<string> queuedTextures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private const int TextureDrawTimeMs = 150;

        private string? themeDirectory;

        private int preloadStartTime;

        /// <summary>
        /// Counts textures loaded by preloading. It is never reset, so the summary after a second
        /// theme includes the first theme's count.
        /// </summary>
        private int preloadedCount;

        private bool preloadStarted;

        private bool preloadReported;

        private bool themeFileExists;

        public bool ThemeFileExists
        {
            get => themeFileExists;
            private set => themeFileExists = value;
        }

        public void RegisterTheme(RadialMenuTheme? theme)
        {
            if (theme == null)
            {
                return;
            }

            string directory = ResolveThemeDirectory(theme);
            // Assigned before the duplicate check, so switching back to an earlier theme still
            // redirects ResolvePath to that theme's directory.
            themeDirectory = directory;

            string themeKey = theme.Id + StringTable.TextSlot2() + directory;
            if (registeredThemes.Contains(themeKey))
            {
                return; // already registered this exact theme instance during this session
            }

            registeredThemes.Add(themeKey);
            string themeFile = Path.Combine(directory, theme.GetThemeFilePath());
            // Only updated for a new theme key; a repeated registration keeps the value from the
            // most recent new one.
            ThemeFileExists = File.Exists(themeFile);

            RadialMenuDiagnostics.Log(ThemeFileExists
                ? StringTable.TextSlot5() + theme.Id + StringTable.TextSlot6() + themeFile + StringTable.TextSlot7()
                : StringTable.TextSlot3() + theme.Id + StringTable.TextSlot4() + themeFile);
        }

        /// <summary>Resolves a theme texture path to an absolute path for overlay drawing.</summary>
        public string ResolvePath(string relativePath) =>
            Path.GetFullPath(Path.Combine(themeDirectory ?? Path.Combine(Environment.CurrentDirectory, StringTable.TextSlot8()), relativePath));

        // ===================== PRELOAD =====================

        public void QueueTheme(RadialMenuTheme? theme)
        {
            if (theme == null)
            {
                return;
            }

            RegisterTheme(theme);

            // Restarts the timer and allows one more completion report. The preloaded count and
            // failure set carry over from earlier themes.
            preloadStartTime = Game.GameTime;
            preloadStarted = true;
            preloadReported = false;

            // Queue order sets load order: the 8-segment ring, hub, arrows and page dots come
            // first, then warm-up icons, the 8-segment pieces, the other icons, and finally every
            // layout.
            EnqueueTexture(theme.GetRingTexture(8));
            EnqueueTexture(theme.GetCenterTexture());
            EnqueueTexture(theme.GetPrevArrowTexture());
            EnqueueTexture(theme.GetNextArrowTexture());
            EnqueueTexture(theme.GetPageActiveTexture());
            EnqueueTexture(theme.GetPageInactiveTexture());

            foreach (string texture in theme.GetWarmupIconFiles())
            {
                EnqueueTexture(texture);
            }

            for (int segment = 0; segment < 8; segment++)
            {
                EnqueueTexture(theme.GetSegmentTexture(8, segment));   // default
                // Hover art is queued only if its file exists, so an absent optional texture is
                // not logged or recorded as failed.
                EnqueueOptionalTexture(theme.GetCustomHoverTexture(8, segment));   // optional custom
            }

            foreach (string texture in theme.GetOtherIconFiles())
            {
                EnqueueTexture(texture);
            }

            // Adds 40 segment textures and 5 rings (4+6+8+10+12). The 8-segment ones queued above
            // are dropped by queuedTextures.
            foreach (int segmentCount in new[] { 4, 6, 8, 10, 12 })
            {
                EnqueueTexture(theme.GetRingTexture(segmentCount));
                for (int segment = 0; segment < segmentCount; segment++)
                {
                    EnqueueTexture(theme.GetSegmentTexture(segmentCount, segment));
                    EnqueueOptionalTexture(theme.GetCustomHoverTexture(segmentCount, segment));
                }
            }

            // The count logged is everything still pending, including paths left over from an
            // earlier theme.
            RadialMenuDiagnostics.Log(string.Format(StringTable.TextSlot9(), theme.Id, pendingTextures.Count));
        }

        /// <summary>
        /// Loads the next queued texture. Call once per frame until the queue is empty, so a
        /// theme's textures are loaded over several frames instead of all at once.
        /// </summary>
        public void ProcessQueue()
        {
            if (pendingTextures.Count == 0)
            {
                // Reporting is a no-op if no preload was started or the summary was already
                // logged.
                ReportPreloadComplete();
                return;
            }

            // Walk past files that are already loaded or known-bad from an earlier attempt
            // and pick up the first real candidate this frame.
            while (pendingTextures.Count > 0)
            {
                string path = pendingTextures.Dequeue();
                // Entries that finished loading or failing after being queued are skipped without
                // using up this frame's load.
                if (textureIds.ContainsKey(path) || failedTextures.Contains(path))
                {
                    continue;
                }

                // Reads the image and directory sizes now, so the first TryGetScaledSize call for
                // this path does not have to scan the directory mid-render.
                if (IsScaledTexture(path))
                {
                    GetImageSize(path);
                    GetDirectoryMaxSize(path);
                }

                int textureId;
                // Passing false suppresses the per-texture creation log during preload. A missing
                // file is still logged inside EnsureTextureLoaded.
                if (EnsureTextureLoaded(path, false) && textureIds.TryGetValue(path, out textureId))
                {
                    WarmUpTexture(textureId);
                    preloadedCount++;
                }

                // Stops after the first real candidate, whether it loaded or failed, so each call
                // creates at most one texture.
                break;
            }

            // Checked again so the summary is logged on the same frame the last entry is taken.
            if (pendingTextures.Count == 0)
            {
                ReportPreloadComplete();
            }
        }

        private void EnqueueTexture(string relativePath)
        {
            // Resolution uses the current themeDirectory, which QueueTheme sets through
            // RegisterTheme before enqueueing.
            string path = ResolvePath(relativePath);
            if (queuedTextures.Add(path))
            {
                pendingTextures.Enqueue(path);
            }
        }

        private void EnqueueOptionalTexture(string relativePath)
        {
            string path = ResolvePath(relativePath);
            // Existence is checked at queue time; a file added later is not picked up until the
            // theme is queued again.
            if (!File.Exists(path))
            {
                return;
            }

            if (queuedTextures.Add(path))
            {
                pendingTextures.Enqueue(path);
            }
        }

        private static bool IsScaledTexture(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Matches the marker substring anywhere in the full path, ignoring case.
            return path.IndexOf(StringTable.TextSlot10(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Submits one draw at size 0.001 and position -2,-2 with index 0 and a full white, opaque
        /// tint.
        /// </summary>
        private static void WarmUpTexture(int textureId) =>
            Codes.DrawTexture(textureId, 0, 0, TextureDrawTimeMs, 0.001f, 0.001f, 0.5f, 0.5f, -2f, -2f, 0f,
                RadialMenuConfig.AspectRatio, 1f, 1f, 1f, 1f);

        private void ReportPreloadComplete()
        {
            // Logs at most once per QueueTheme call and never before the first one.
            if (preloadReported || !preloadStarted)
            {
                return;
            }

            preloadReported = true;
            // Elapsed time is clamped to zero or more.
            RadialMenuDiagnostics.Log(string.Format(StringTable.TextSlot11(), preloadedCount)
                + string.Format(StringTable.TextSlot12(), failedTextures.Count, Math.Max(0, Game.GameTime - preloadStartTime)));
        }

        // ===================== RENDER =====================

        public bool TryGetScaledSize(string? relativePath, float baseSize, out float width, out float height)
        {
            // The outputs default to baseSize, so callers can use them even when this returns
            // false.
            width = baseSize;
            height = baseSize;

            if (string.IsNullOrEmpty(relativePath))
            {
                return false;
            }

            string path = ResolvePath(relativePath!);
            int[]? size = GetImageSize(path);
            if (size == null)
            {
                return false;
            }

            int[] maxSize = GetDirectoryMaxSize(path);
            float maxDimension = Math.Max(maxSize[0], maxSize[1]);
            if (maxDimension <= 0f)
            {
                return false;
            }

            // Scales relative to the largest file in the folder. For example, a 128x64 image in a
            // folder whose maximum is 256x256 with baseSize 0.05 gives 0.025 by 0.0125.
            float scale = baseSize / maxDimension;
            width = size[0] * scale;
            height = size[1] * scale;
            return true;
        }

        private int[]? GetImageSize(string path)
        {
            imageSizes.TryGetValue(path, out int[]? cached);
            if (cached != null)
            {
                return cached;
            }

            int[]? size = TryReadPngSize(path, out int imageWidth, out int imageHeight) ? new[] { imageWidth, imageHeight } : null;
            if (size != null)
            {
                imageSizes[path] = size;
            }

            return size;
        }

        private int[] GetDirectoryMaxSize(string path)
        {
            // A path with no directory part yields an empty string, which makes Directory.GetFiles
            // throw; the catch below logs that.
            string directory = Path.GetDirectoryName(path) ?? string.Empty;

            directoryMaxSizes.TryGetValue(directory, out int[]? cached);
            if (cached != null)
            {
                return cached;
            }

            int[]? maxSize = null;
            try
            {
                foreach (string file in Directory.GetFiles(directory, StringTable.TextSlot13()))
                {
                    if (!TryReadPngSize(file, out int fileWidth, out int fileHeight))
                    {
                        continue;
                    }

                    if (maxSize == null)
                    {
                        maxSize = new[] { fileWidth, fileHeight };
                    }
                    else
                    {
                        // Maxima are tracked per axis. For example, files of 300x100 and 120x200
                        // give 300x200.
                        if (fileWidth > maxSize[0])
                        {
                            maxSize[0] = fileWidth;
                        }

                        if (fileHeight > maxSize[1])
                        {
                            maxSize[1] = fileHeight;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RadialMenuDiagnostics.Log(StringTable.TextSlot14() + directory + StringTable.TextSlot6() + ex.GetType().Name + StringTable.TextSlot7());
            }

            // If no file could be read, falls back to the image's own size, or to 1x1, so the
            // cached maximum is always positive.
            if (maxSize == null)
            {
                int[]? fallback = GetImageSize(path) ?? new[] { 1, 1 };
                maxSize = fallback;
            }

            // Cached even after an exception or a fallback, so the directory is never scanned
            // again by this instance.
            directoryMaxSizes[directory] = maxSize;
            RadialMenuDiagnostics.Log(string.Format(StringTable.TextSlot15(), directory, maxSize[0], maxSize[1]));
            return maxSize;
        }

        /// <summary>Draws a theme image overlay loaded from disk.</summary>
        public void DrawLoadedTexture(string texturePath, int index, float x, float y, float width, float height, float rotation, float red, float green, float blue, float alpha)
        {
            string path = ResolvePath(texturePath);
            // Loads on first use with logging. Paths that already failed return quickly through
            // failedTextures.
            EnsureTextureLoaded(path, true);

            if (!textureIds.TryGetValue(path, out int textureId) || textureId < 0)
            {
                return;
            }

            // The index value is passed as both the second and third arguments.
            Codes.DrawTexture(textureId, index, index, TextureDrawTimeMs, width, height, 0.5f, 0.5f, x, y,
                rotation, RadialMenuConfig.AspectRatio, red, green, blue, alpha);
        }

        /// <summary>Draws a runtime-added YTD texture by its native dictionary/texture names.</summary>
        public void DrawRuntimeTexture(RadialRuntimeTexture? texture, float x, float y, float width, float height, float rotation, float red, float green, float blue, float alpha, bool drawBackdrop = true)
        {
            if (texture == null)
            {
                return;
            }

            // Raises the draw order for the backdrop and both sprite passes, then resets it to 0
            // at the end.
            Function.Call(Hash.SET_SCRIPT_GFX_DRAW_ORDER, 7);

            if (drawBackdrop)
            {
                // The backdrop is a black rectangle at 92% of the sprite size with alpha 220. Its
                // height is scaled by AspectRatio like the sprite's.
                Function.Call(Hash.DRAW_RECT, x, y,
                    width * 0.92f,
                    height * RadialMenuConfig.AspectRatio * 0.92f,
                    0, 0, 0, 220);
            }

            Function.Call(Hash.DRAW_SPRITE, texture.DictionaryName, texture.TextureName,
                x, y, width,
                height * RadialMenuConfig.AspectRatio,
                rotation,
                ToByte(red), ToByte(green), ToByte(blue), ToByte(alpha));

            // Repeats the same sprite at 45% of the alpha. For example, alpha 1 gives an extra
            // pass of 0.45, which ToByte turns into 114.
            if (alpha > 0.01f)
            {
                // second, fainter pass over a revealed (hovered) icon
                float extraAlpha = Math.Min(1f, alpha * 0.45f);
                Function.Call(Hash.DRAW_SPRITE, texture.DictionaryName, texture.TextureName,
                    x, y, width, height * RadialMenuConfig.AspectRatio, rotation,
                    ToByte(red), ToByte(green), ToByte(blue), ToByte(extraAlpha));
            }

            Function.Call(Hash.SET_SCRIPT_GFX_DRAW_ORDER, 0);
        }

        /// <summary>
        /// Clamps to 0..1, then truncates. For example, 0.5 gives 127, 1.5 gives 255 and -1 gives
        /// 0.
        /// </summary>
        private static int ToByte(float value) =>
            (int)(Math.Max(0f, Math.Min(1f, value)) * 255f);

        private bool EnsureTextureLoaded(string path, bool log = true)
        {
            // Checks in order: already loaded, already failed, missing file, then creates the
            // texture.
            if (textureIds.ContainsKey(path))
            {
                return true;
            }

            if (failedTextures.Contains(path))
            {
                return false;
            }

            if (!File.Exists(path))
            {
                RadialMenuDiagnostics.Log(StringTable.TextSlot16() + path);
                failedTextures.Add(path);
                return false;
            }

            int textureId = Codes.CreateTexture(path);
            if (log)
            {
                RadialMenuDiagnostics.Log(string.Format(StringTable.TextSlot17(), path, textureId));
            }

            // A negative id is treated as a failed creation and recorded so it is not retried.
            if (textureId >= 0)
            {
                textureIds[path] = textureId;
                return true;
            }

            failedTextures.Add(path);
            return false;
        }

        /// <summary>Reads PNG width/height from the header (0,0 = unknown).</summary>
        private static bool TryReadPngSize(string path, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                // A PNG stores width and height as big-endian 32-bit values at bytes 16 and 20,
                // after the 8-byte signature and the IHDR length and type.
                byte[] header = new byte[24];
                using (FileStream stream = File.OpenRead(path))
                {
                    int offset = 0;
                    // Loops because Read may return fewer bytes than asked. A file shorter than 24
                    // bytes returns false.
                    while (offset < header.Length)
                    {
                        int read = stream.Read(header, offset, header.Length - offset);
                        if (read <= 0)
                        {
                            return false;
                        }

                        offset += read;
                    }
                }

                int headerWidth = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
                int headerHeight = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
                // Rejects zero and values with the top bit set, which the shifts turn negative.
                if (headerWidth <= 0 || headerHeight <= 0)
                {
                    return false;
                }

                width = headerWidth;
                height = headerHeight;
                return true;
            }
            catch (Exception ex)
            {
                RadialMenuDiagnostics.Log(StringTable.TextSlot18() + path + StringTable.TextSlot6() + ex.GetType().Name + StringTable.TextSlot7());
                return false;
            }
        }

        private static string ResolveThemeDirectory(RadialMenuTheme theme)
        {
            string defaultDirectory = Path.Combine(Environment.CurrentDirectory, StringTable.TextSlot8());
            // A rooted BaseDirectory is used as-is, and a relative one is combined with the
            // default folder; neither is checked for existence.
            if (!string.IsNullOrWhiteSpace(theme.BaseDirectory))
            {
                return Path.GetFullPath(Path.IsPathRooted(theme.BaseDirectory!)
                    ? theme.BaseDirectory!
                    : Path.Combine(defaultDirectory, theme.BaseDirectory!));
            }

            // Bundled images ship next to the DLL - resolve that too if the game's working dir
            // happens to be elsewhere.
            try
            {
                string? assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The assembly folder is used only when the theme file exists there. An empty
                // Location falls through to the default.
                if (!string.IsNullOrEmpty(assemblyDirectory) && File.Exists(Path.Combine(assemblyDirectory!, theme.GetThemeFilePath())))
                {
                    return assemblyDirectory!;
                }
            }
            catch (Exception ex)
            {
                RadialMenuDiagnostics.Log(StringTable.TextSlot19() + ex.GetType().Name + StringTable.TextSlot20());
            }

            return defaultDirectory;
        }
    }
}
