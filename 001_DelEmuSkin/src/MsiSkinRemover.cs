using System;
using System.IO;
using System.Text;

namespace DelEmuSkin
{
    class MsiSkinRemover
    {
        /// <summary>
        /// Deletes the Emulator skin path from the skin list in the MSI in order to
        /// avoid crashes when launching the Emulator from VS.NET 2003
        /// </summary>
        /// <param name="args">arg1 name of the input file to be processed, e.g. Emulator_2_00_x.Msi
        /// arg2 name of the output file, which will be the same as the input file but without the inserted
        /// path to the Emulator skins folder
        /// </param>
        /// <returns>retcode, zero if success, nonzero otherwise</returns>
        [STAThread]
        static int Main(string[] args)
        {
            int retcode = 1;

            // Fewer than two arguments, or a help flag as the first argument, prints usage and
            // leaves the exit code at 1.
            if ((2 > args.Length) || (args[0] == "/?") || (args[0] == "-?"))
            {
                System.Console.WriteLine("\nUsage:  {0} <OriginalMsiFile> <NewMsiFile>", System.Reflection.Assembly.GetEntryAssembly().GetName().Name);
                System.Console.WriteLine("\nThe tool removes the Emulator skin path from the MSI to avoid the\nskin loading error that happens when the Emulator is being launched\nfrom Visual Studior .NET 2003.");
            }
            else
            {
                retcode = RemoveSkin(args[0], args[1]);
            }

            return retcode;
        }

        private static int RemoveSkin(string OriginalFile, string OutputFile)
        {
            int retcode = 1;
            byte[] buffer = new byte[2048];
            // Starts at the full buffer size so the first Read asks for a whole block; each later
            // Read asks for as many bytes as the previous one returned.
            int numRead = 2048;
            bool bskinlist = false;
            int nskinlist = -1;
            byte[] linefeed = new byte[] { 0x0D, 0x0A };
            bool bSearch = true;
            // The character count equals the byte count because the pattern is plain ASCII.
            int search_string_len = "skinlist, \"REG_SZ\"".Length;
            byte[] search_string = System.Text.Encoding.ASCII.GetBytes("skinlist, \"REG_SZ\"");
            byte[] undo_string = System.Text.Encoding.ASCII.GetBytes("skinlist");

            FileStream origstream = null;
            FileStream outstream = null;

            try
            {
                origstream = new System.IO.FileStream(OriginalFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            }
            catch
            {
                System.Console.WriteLine("Couldn't read file " + OriginalFile);
                // If either file cannot be opened, no copying happens and the method returns 1.
                bSearch = false;
            }

            try
            {
                outstream = new System.IO.FileStream(OutputFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            }
            catch
            {
                System.Console.WriteLine("Couldn't write to file " + OutputFile);
                if (origstream != null)
                {
                    origstream.Close();
                }
                bSearch = false;
            }
            
            if (bSearch)
            {
                do
                {
                    // Returning fewer bytes than requested marks the last block and ends the
                    // do-while.
                    numRead = origstream.Read(buffer, 0, numRead);

                    int bytesToWrite = numRead;
                    bskinlist = false;

                    // Try the search, only if at least as many bytes as the search string are in the buffer
                    for (int j = 0; j <= numRead - search_string_len; j++)
                    {
                        bskinlist = true;
                        nskinlist = j;

                        for (int i = 0; i < search_string_len; i++)
                        {
                            // Doesn't work, try the shifting the next byte
                            if (buffer[j + i] != search_string[i])
                            {
                                bskinlist = false;

                                // Exit this for loop
                                break;
                            }
                        }

                        // "skinlist, \"REG_SZ\"" was found in this block/buffer
                        if (bskinlist == true)
                        {
                            // Exit the j loop, we've found the "skinlist, \"REG_SZ\"" base string
                            break;
                        }
                    }

                    // If "skinlist, \"REG_SZ\"" was found in this block/buffer
                    if (true == bskinlist)
                    {
                        // Overwrites the eight bytes of "skinlist" with a quote, six spaces and a
                        // quote, so the length never changes. Only the first match in a block is
                        // changed.
                        for (int j = 0; j < undo_string.Length; j++)
                        {
                            if ((0 == j) || (j == (undo_string.Length - 1)))
                            {
                                buffer[nskinlist + j] = System.Text.Encoding.ASCII.GetBytes("\"")[0];
                            }
                            else
                            {
                                buffer[nskinlist + j] = System.Text.Encoding.ASCII.GetBytes(" ")[0];
                            }
                        }
                    }
                    else    // Shift the buffer to match a LF in this block
                    {
                        // The shift only runs for a full block, so a pattern cut by the block
                        // boundary can be found again at the start of the next block.
                        if ((numRead == buffer.Length) && (numRead == bytesToWrite))
                        {
                            // We've to shift the buffer to match a LF, start at the end-3-bytes of the buffer

                            for (int j = buffer.Length - 3; j > (buffer.Length - 256); j--)
                            {
                                // Looks backwards for a CR LF pair within the last 256 bytes of
                                // the block.
                                if ((buffer[j] == linefeed[0]) && (buffer[j + 1] == linefeed[1]))
                                {
                                    bytesToWrite = buffer.Length - j + 2;

                                    // Seeks back by the difference between bytes read and bytes
                                    // written, so those unwritten bytes are read again next pass.
                                    // For example, 2048 read and 2000 to write seeks back 48.
                                    origstream.Seek(bytesToWrite - numRead, System.IO.SeekOrigin.Current);

                                    // Exit the j loop -> Found a LF
                                    break;
                                }
                            }
                        }
                    }

                    // When no CR LF is found, the whole block is written and nothing is reread.
                    outstream.Write(buffer, 0, bytesToWrite);
                }
                while (numRead >= buffer.Length);

                origstream.Close();
                outstream.Close();
                // Success is reported only when both files opened and the copy loop finished.
                retcode = 0;

                // Since the replacement keeps the length, matching sizes are the expected result.
                System.Console.WriteLine("\nDone! Please verify that {0} and {1} have the same size.", OriginalFile, OutputFile);
            }

            return retcode;
        }
    }
}
