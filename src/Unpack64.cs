/*
 * Works as a command-line helper that puts packaged files into place and, with "install", updates
 * a whole installation. Main picks an action from args[0]. Both install and the default case pass
 * each package through Installer.Unpack, which reads the file, swaps and XORs its first and last
 * 128 bytes, then writes the result to a target or returns it. Install depends on its order: stale
 * .old copies are cleared, current files are renamed to .old, new files are unpacked, the 64-bit
 * build probes a native entry point, CursorNodeExt runs its own install, and only then are the
 * .old files removed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace Program
{
    internal static class Core
    {
        [DllImport(@"..\components\Interface.2", EntryPoint = "eE09CAABCBA73BA09", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CheckPrerequisite();

        // Mono binds a DllImport when the calling method is compiled, so Main reaches the import
        // through this method, which is compiled only when install calls it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IntPtr CallCheckPrerequisite()
        {
            return CheckPrerequisite();
        }

        /// <summary>
        /// Returns 0 on success or with no arguments, 1 when install throws, 2 when a direct unpack
        /// fails, 3 when the native probe fails and 4 when the CursorNodeExt install exits
        /// non-zero.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 0)
            {
                switch (args[0])
                {
                    // There is nothing to undo here, so uninstall leaves the switch and exits with
                    // code 0.
                    case "uninstall":
                        break;

                    case "install":
                        try
                        {
                            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Replace("file:\\", "").Replace("file:", "")+"\\");
                            // Clears .old copies left by an earlier run so the renames below have
                            // free names. Each step swallows its own error, so a missing or locked
                            // file doesn't stop the rest.
                            try { File.Delete(@"..\CursorNode.exe.old"); } catch { }
                            try { File.Delete(@"..\CursorNodeExt.exe.old"); } catch { }
                            try { File.Delete(@"..\CursorNodeExt2.exe.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.1.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.2.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.3.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.4.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.5.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.6.old"); } catch { }
                            try { File.Delete(@"..\components\Starter.exe.old"); } catch { }

                            // Renaming instead of deleting frees each name for the new file even
                            // where deleting would fail. The .old copy stays until the cleanup
                            // that follows a successful install.
                            try { File.Move(@"..\CursorNode.exe", @"..\CursorNode.exe.old"); } catch { }
                            try { File.Move(@"..\CursorNodeExt.exe", @"..\CursorNodeExt.exe.old"); } catch { }
                            try { File.Move(@"..\CursorNodeExt2.exe", @"..\CursorNodeExt2.exe.old"); } catch { }
                            try { File.Move(@"..\components\Interface.1", @"..\components\Interface.1.old"); } catch { }
                            try { File.Move(@"..\components\Interface.2", @"..\components\Interface.2.old"); } catch { }
                            try { File.Move(@"..\components\Interface.3", @"..\components\Interface.3.old"); } catch { }
                            try { File.Move(@"..\components\Interface.4", @"..\components\Interface.4.old"); } catch { }
                            try { File.Move(@"..\components\Interface.5", @"..\components\Interface.5.old"); } catch { }
                            try { File.Move(@"..\components\Interface.6", @"..\components\Interface.6.old"); } catch { }
                            try { File.Move(@"..\components\Starter.exe", @"..\components\Starter.exe.old"); } catch { }

                            // These calls are not wrapped, so a missing package or an unwritable
                            // target throws into the outer catch and install returns 1. Files
                            // already renamed are left as .old.
                            Installer.Unpack("CursorNodeExt.pkg", @"..\CursorNodeExt.exe");
                            Installer.Unpack("CursorNodeExt2.pkg", @"..\CursorNodeExt2.exe");
                            Installer.Unpack("Interface1.pkg", @"..\components\Interface.1");
                            Installer.Unpack("Interface2.pkg", @"..\components\Interface.2");
                            Installer.Unpack("Interface3.pkg", @"..\components\Interface.3");
                            Installer.Unpack("Interface4.pkg", @"..\components\Interface.4");
                            Installer.Unpack("Interface5.pkg", @"..\components\Interface.5");
                            Installer.Unpack("Interface6.pkg", @"..\components\Interface.6");

                            // IntPtr.Size is 4 in a 32-bit process, so the running bitness picks
                            // which CursorNode and Starter builds are written. Both variants land
                            // on the same target names.
                            if (IntPtr.Size == 4)
                            {
                                Installer.Unpack("CursorNode.pkg", @"..\CursorNode.exe");
                                Installer.Unpack("Starter.pkg", @"..\components\Starter.exe");
                            }
                            else
                            {
                                Installer.Unpack("CursorNode64.pkg", @"..\CursorNode.exe");
                                Installer.Unpack("Starter64.pkg", @"..\components\Starter.exe");

                                try
                                {
                                    // This runs after Interface2.pkg has been unpacked, so it
                                    // loads the new Interface.2. The returned pointer is ignored,
                                    // and only a load or entry-point failure, caught below,
                                    // matters.
                                    CallCheckPrerequisite();
                                }
                                catch (Exception e)
                                {
                                    MessageBox.Show("A prerequisite standard OS function is missing. Please ensure your " + Environment.NewLine + "Windows is fully updated and try again. If the problem persists, " + Environment.NewLine + "please contact support for help." + Environment.NewLine + Environment.NewLine + "Error: 3/" + e.Message);
                                    return 3;
                                }
                            }

                            // CursorNodeExt runs its own install step, and this process waits for
                            // its exit code.
                            // The full path lets Mono, which maps no backslash here, find it too.
                            using (Process p = Process.Start(new ProcessStartInfo(Path.GetFullPath(@"..\CursorNodeExt.exe"), "install") { UseShellExecute = false }))
                            {
                                // Blocks until CursorNodeExt finishes its install. A non-zero exit
                                // code aborts before the .old cleanup, so the old copies remain.
                                p.WaitForExit();
                                if (p.ExitCode != 0)
                                {
                                    MessageBox.Show("A prerequisite standard OS function is missing. Please ensure your " + Environment.NewLine + "Windows is fully updated and try again. If the problem persists, " + Environment.NewLine + "please contact support for help." + Environment.NewLine + Environment.NewLine + "Error: 4/" + p.ExitCode);
                                    return 4;
                                }
                            }
                            // This second cleanup runs only after the new install has succeeded.
                            // Files that still can't be deleted fail silently and stay as .old.
                            try { File.Delete(@"..\CursorNode.exe.old"); } catch { }
                            try { File.Delete(@"..\CursorNodeExt.exe.old"); } catch { }
                            try { File.Delete(@"..\CursorNodeExt2.exe.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.1.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.2.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.3.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.4.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.5.old"); } catch { }
                            try { File.Delete(@"..\components\Interface.6.old"); } catch { }
                            try { File.Delete(@"..\components\Starter.exe.old"); } catch { }

                            // Any .old file that survived the cleanup is taken to mean a restart
                            // is needed before the new files are used. When every one is gone, no
                            // message is shown.
                            if (File.Exists(@"..\CursorNode.exe.old") || File.Exists(@"..\CursorNodeExt.exe.old") || File.Exists(@"..\CursorNodeExt2.exe.old") || File.Exists(@"..\components\Interface.1.old") || File.Exists(@"..\components\Interface.2.old") || File.Exists(@"..\components\Interface.3.old") || File.Exists(@"..\components\Interface.4.old") || File.Exists(@"..\components\Interface.5.old") || File.Exists(@"..\components\Interface.6.old") || File.Exists(@"..\components\Starter.exe.old"))
                            {
                                MessageBox.Show("Post-install configuration complete. A Windows restart is required before the new instllation can be used.", "Cursor Node");
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show("Post-install configuration FAILED! Please try reinstall after restarting Windows. If it still doesn't work then use these steps:" + Environment.NewLine + Environment.NewLine  + "1. Restart Windows" + Environment.NewLine + "2. Uninstall the existing CursorNode installation" + Environment.NewLine + "3. If exists, delete the program directory, typically at:" + Environment.NewLine + "    C:\\Program Files (x86)\\Cursor Node" + Environment.NewLine + "4. Reinstall" + Environment.NewLine + Environment.NewLine + "Error that caused the failure was: " + e.Message, "Cursor Node");
                            return 1;
                        }
                        break;

                    default:
                        try
                        {
                            // In the direct form, args[0] is the package and args[1] is the
                            // target. With only one argument, reading args[1] throws, and the
                            // catch turns that into exit code 2 as well.
                            Installer.Unpack(args[0], args[1]);
                        }
                        catch
                        {
                            return 2;
                        }
                        break;
                }
            }
            return 0;
        }
    }
    public static class Installer
    {
        /// <summary>
        /// Decodes a package by swapping its first and last 128 bytes and XORing each moved byte
        /// with 245, leaving the middle unchanged. With a null targetPath the decoded bytes are
        /// returned. Otherwise they are written to targetPath and null is returned.
        /// </summary>
        public static byte[] Unpack(string packagePath, string targetPath = null)
        {
            byte swap;
            int front;
            int back;

            byte[] data = File.ReadAllBytes(packagePath);

            // front walks 0 to 127 while back walks Length-128 to Length-1. For a 1000-byte file,
            // byte 0 pairs with byte 872 and byte 127 pairs with byte 999. Files under 128 bytes
            // give a negative back, and indexing throws. For files of 256 bytes or more, running
            // the loop twice restores the input, since the swap and the XOR each undo themselves.
            for (front = 0, back = data.Length - 128; front < 128; front++, back++)
            {
                swap = data[front];
                data[front] = (byte)(data[back] ^ 245);
                data[back] = (byte)(swap ^ 245);
            }

            if (targetPath == null)
            {
                return data;
            }

            File.WriteAllBytes(targetPath, data);
            return null;
        }
    }
}
