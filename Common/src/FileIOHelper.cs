/*
 * Filesystem and process utilities: building temporary paths, checking a file's leading bytes,
 * loading XML with optional schema validation, and running external commands with captured output.
 * The methods report failure in different ways. IsValidXml turns every exception into false plus a
 * message, while Execute throws.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Diagnostics;

namespace Common
{
   public static class FileIOHelper
   {
      /// <summary>
      /// Builds a unique path from a new GUID and the suffix; no file is created.
      /// </summary>
      public static string TempFile(string suffix = "")
      {
         return Path.GetTempPath() + Path.DirectorySeparatorChar + Guid.NewGuid() + suffix;
      }
      public static bool IsGZipFile(string filename)
      {
         using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
         {
            // Files under three bytes cannot hold the three-byte signature, so they are rejected
            // before any read.
            if (stream.Length < 3)
            {
               return false;
            }

            byte[] b = new byte[3];
            int remaining = 3;
            int offset = 0;
            // Read may return fewer bytes than requested, so the loop keeps reading until all
            // three slots are filled.
            while (remaining > 0)
            {
               var read = stream.Read(b, offset, remaining);
               remaining -= read;
               offset += read;
            }

            // BitConverter renders the bytes as dash-separated uppercase hex pairs, and that text
            // is compared with a fixed signature.
            return BitConverter.ToString(b) == "1F-8B-08";
         }
      }

      public static bool IsValidXml(string filename, out string error_message, string schema = null)
      {
         try
         {
            var document = new XmlDocument();
            // With no resolver, Load does not fetch external resources that the document
            // references.
            document.XmlResolver = null;
            document.Load(filename);
            if (schema != null && schema != "")
            {
               document.Schemas.Add(null, schema);
               var handler = new ValidationHandler();
               // The handler throws on every validation event, so any schema violation reaches the
               // catch below and yields false.
               document.Validate(handler.CallBack);
            }
         }
         catch (Exception e)
         {
            Console.Error.WriteLine(e.Message);
            error_message = "Error: " + e.Message;
            return false;
         }
         error_message = "";
         return true;
      }

      public static void Execute(string command, string parameters)
      {
         var stdout = "";
         var stderr = "";
         Execute(command, parameters, ref stdout, ref stderr);
      }

      /// <summary>
      /// Runs the command directly rather than through a shell and captures both streams into the
      /// ref strings. A nonzero exit code throws unless error_expected is set. Start or read
      /// failures are rethrown, wrapped with the command line.
      /// </summary>
      public static void Execute(string command, string parameters, ref string stdout, ref string stderr, bool error_expected = false)
      {
         var startInfo   = new ProcessStartInfo(command, parameters);
         var process     = new Process();
         int exit_code   = 0;
         try
         {
            startInfo.CreateNoWindow           = true;
            startInfo.UseShellExecute          = false;
            startInfo.RedirectStandardOutput   = true;
            startInfo.RedirectStandardError    = true;
            process.StartInfo                  = startInfo;
            process.Start();

            // stderr is read in the background while stdout is read, so a child that fills the
            // stderr pipe before closing stdout does not block.
            var stderr_task = process.StandardError.ReadToEndAsync();
            stdout = process.StandardOutput.ReadToEnd();
            stderr = stderr_task.Result;

            // Called after both streams reach their end, so the process has fully exited before
            // ExitCode is read.
            process.WaitForExit();
            exit_code = process.ExitCode;
            process.Close();
         } catch (Exception e) {
            throw new Exception("Error while executing '" + command + " " + parameters + "': " + e.Message, e);
         }
         if (!error_expected && exit_code != 0)
         {
            throw new Exception("'" + command + " " + parameters + "' finished with exit code = " + exit_code + ": " + stderr + stdout);
         }
      }

      public static string Basename(string filename)
      {
         FileInfo fi = new FileInfo(filename);
         return fi.Name;
      }

      private class ValidationHandler
      {
         public void CallBack(object sender, ValidationEventArgs e)
         {
            throw new Exception(e.Message);
         }
      }
   }
}
