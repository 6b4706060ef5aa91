/*
 * Loads a blackletter font once, on first use, from an embedded TrueType resource, and applies it
 * to title labels unless high-contrast mode is on. The loaded collection and its unmanaged memory
 * stay alive until the application exits.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TortaNor
{
    internal static class BrandTypography
    {
        /// <summary>
        /// Lazy runs Load only once, and a null result is cached too, so a failed load is never
        /// retried and every later StyleTitle call returns early.
        /// </summary>
        private static readonly Lazy<PrivateFontCollection> Collection =
            new Lazy<PrivateFontCollection>(Load);

        internal static void StyleTitle(Label title)
        {
            if (Theme.HighContrast) return;
            PrivateFontCollection collection = Collection.Value;
            if (collection == null) return;
            FontFamily family = collection.Families[0];
            Font font;
            try
            {
                // An ArgumentException from the Font constructor leaves the label with its
                // existing font.
                font = new Font(family, 22f, FontStyle.Regular, GraphicsUnit.Point);
            }
            catch (ArgumentException)
            {
                return;
            }
            title.UseCompatibleTextRendering = true;
            title.Font = font;
            // Each call creates its own Font, which the label does not dispose, so it is disposed
            // together with the label.
            title.Disposed += delegate { font.Dispose(); };
        }

        private static PrivateFontCollection Load()
        {
            IntPtr buffer = IntPtr.Zero;
            PrivateFontCollection collection = null;
            try
            {
                using (System.IO.Stream resource =
                    typeof(BrandTypography).Assembly.GetManifestResourceStream(
                        "RaldaZoWareBlackletter.ttf"))
                {
                    // A missing resource, or one outside 64 to 256000 bytes, is rejected before
                    // anything is read into memory.
                    if (resource == null || resource.Length < 64 || resource.Length > 256000)
                        return null;
                    using (System.IO.BinaryReader reader = new System.IO.BinaryReader(resource))
                    {
                        byte[] bytes = reader.ReadBytes((int)resource.Length);
                        // A short read, or first four bytes that differ from the fixed header,
                        // aborts the load.
                        if (bytes.Length != resource.Length || bytes[0] != 0 || bytes[1] != 1
                            || bytes[2] != 0 || bytes[3] != 0)
                            return null;
                        // AddMemoryFont needs this buffer to stay valid while the fonts are in
                        // use, so it is freed only at ApplicationExit.
                        buffer = Marshal.AllocCoTaskMem(bytes.Length);
                        Marshal.Copy(bytes, 0, buffer, bytes.Length);
                        collection = new PrivateFontCollection();
                        collection.AddMemoryFont(buffer, bytes.Length);
                        if (collection.Families.Length != 1
                            || collection.Families[0].Name != "RaldaZo Ware Blackletter")
                            return null;
                    }
                }
                PrivateFontCollection persistentFonts = collection;
                IntPtr persistentMemory = buffer;
                Application.ApplicationExit += delegate
                {
                    persistentFonts.Dispose();
                    Marshal.FreeCoTaskMem(persistentMemory);
                };
                // Clearing the locals hands ownership to the exit handler, so the finally block
                // neither disposes nor frees them; on any earlier return they are still set and
                // are released there.
                collection = null;
                buffer = IntPtr.Zero;
                return persistentFonts;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (ExternalException)
            {
                return null;
            }
            finally
            {
                if (collection != null) collection.Dispose();
                if (buffer != IntPtr.Zero) Marshal.FreeCoTaskMem(buffer);
            }
        }
    }
}
