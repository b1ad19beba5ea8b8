/*
 * Base for command-line tools. A derived class declares typed parameters with the Add methods and
 * then calls Exec, which parses the arguments into a name-to-string dictionary and hands it to the
 * overridden ExecInternal. Parse validates each argument by type and fills in defaults for omitted
 * optional parameters. It also handles --help, --version and --tdx by printing output or writing a
 * file, then exiting the process. Errors are raised as exception types that Exec maps to stderr
 * messages and exit code 1.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Globalization;

namespace Common
{
	public class ToolBase
	{
      /// <summary>
      /// Describes one declared parameter: arg_name is the placeholder shown in help, valid holds
      /// the allowed ENUM values, and data holds per-type check settings as strings.
      /// </summary>
      protected class Parameter
      {
         public enum Type { INFILE, OUTFILE, STRING, FLAG, INT, ENUM, FLOAT, INFILELIST };

         public Type type;
         public string name;
         public string arg_name;
         public string desc;
         public bool optional;
         public string default_value;

         public List<string> valid;
         public Dictionary<string, string> data;

         /// <summary>
         /// For ENUM, the default_value argument carries the comma-joined allowed values; they are
         /// split into valid, and the default is then replaced by an empty string. Any type without
         /// a branch here throws.
         /// </summary>
         public Parameter(Type type, string name, string desc, bool optional, string default_value)
         {
            this.type = type;
            this.name = name;
            this.desc = desc;
            this.optional = optional;
            this.default_value = default_value;
            this.data = new Dictionary<string, string>();
            this.valid = new List<string>();

            if (type == Type.INFILE || type == Type.OUTFILE)
            {
               this.arg_name = "file";
            }
            else if (type == Type.INFILELIST)
            {
               this.arg_name = "file list";
            }
            else if (type == Type.STRING)
            {
               this.arg_name = "string";
            }
            else if (type == Type.INT)
            {
               this.arg_name = "int";
            }
            else if (type == Type.FLOAT)
            {
               this.arg_name = "float";
            }
            else if (type == Type.FLAG)
            {
               // Flags take no argument, and the empty placeholder makes PrintHelp omit the angle
               // brackets.
               this.arg_name = "";
            }
            else if (type == Type.ENUM)
            {
               this.arg_name = "value";
               this.valid.AddRange(this.default_value.Split(','));
               this.default_value = "";
            }
            else
            {
               throw new Exception("Internal error: No argument name defined for parameter type " + type.ToString());
            }
         }
      }

      protected string name;
      protected string version;
      protected string short_desc;
      protected string desc;

      /// <summary>
      /// Keyed by the name with a leading dash, exactly as it must appear on the command line; for
      /// example, 'in' is looked up as '-in'.
      /// </summary>
      protected Dictionary<string,Parameter> parameters;

      public ToolBase(string name, string short_desc, string desc)
      {
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

         this.name = name;
         // The version shown by --version, in help and in the tdx file comes from the entry
         // assembly.
         this.version = Assembly.GetEntryAssembly().GetName().Version.ToString();
         this.short_desc = short_desc;
         this.desc = desc;
         this.parameters = new Dictionary<string, Parameter>();
      }

      /// <summary>
      /// Returns 0 on success. Each exception kind is reported on stderr with its own heading and
      /// yields 1. Help, version and tdx requests never return here, because Parse exits the
      /// process.
      /// </summary>
      public int Exec(string[] args)
      {
         try {
            this.ExecInternal(this.Parse(args));
         } catch (TSVParseException e) {
            Console.Error.WriteLine(this.name + ": error while parsing input file");
            Console.Error.WriteLine("error message: " + e.Message);
            Console.Error.WriteLine("error line   : " + e.Line);
            return 1;

         } catch (ToolBaseException e) {
            Console.Error.WriteLine(this.name + ": error while parsing command line");
            Console.Error.WriteLine("error message: " + e.Message);
            Console.Error.WriteLine("Use the flag --help to show the help text.");
            return 1;

         } catch (ToolFailedException e) {
            Console.Error.WriteLine(this.name + ": failed");
            Console.Error.WriteLine("error message: " + e.Message);
            return 1;

         } catch (Exception e) {
            Console.Error.WriteLine(this.name + ": unexpected error");
            Console.Error.WriteLine("error message: " + e.Message);
            Console.Error.WriteLine("stack trace: " + e.StackTrace.ToString());
            Console.Error.WriteLine("Use the flag --help to show the help text.");
            return 1;
         }
         return 0;
      }

      /// <summary>
      /// Receives Parse's dictionary, in which every declared parameter name maps to its given or
      /// default value as a string. The base version throws, and Exec reports that as an unexpected
      /// error.
      /// </summary>
      public virtual void ExecInternal(Dictionary<string,string> parsed)
      {
         // This method has to be overridden by the derived class!
         throw new Exception("Please override the 'ToolBase.ExecInternal' method!");
      }

      public void AddInfile(string name, string desc, bool check_readable = true, bool optional = false, string default_value = "")
      {
         var parameter = new Parameter(Parameter.Type.INFILE, name, desc, optional, default_value);
         // The check setting is stored as a lowercase 'true' or 'false' string because Parse
         // compares it with "true".
         parameter.data.Add("check_readable", check_readable.ToString().ToLower());

         Add(parameter);
      }

      /// <summary>
      /// Parse joins the listed paths into one value, so ExecInternal receives them separated by
      /// tab characters.
      /// </summary>
      public void AddInfileList(string name, string desc, bool check_readable, bool optional, string default_value)
      {
         var parameter = new Parameter(Parameter.Type.INFILELIST, name, desc, optional, default_value);
         parameter.data.Add("check_readable", check_readable.ToString().ToLower());

         Add(parameter);
      }

      public void AddOutfile(string name, string desc, bool check_writable = true, bool optional = false, string default_value = "")
      {
         var parameter = new Parameter(Parameter.Type.OUTFILE, name, desc, optional, default_value);
         parameter.data.Add("check_writable", check_writable.ToString().ToLower());

         Add(parameter);
      }

      public void AddString(string name, string desc, bool optional = false, string default_value = "")
      {
         var parameter = new Parameter(Parameter.Type.STRING, name, desc, optional, default_value);
         Add(parameter);
      }

      /// <summary>
      /// The default is stored as a string, and Parse returns it unchanged when the parameter is
      /// omitted.
      /// </summary>
      public void AddInt(string name, string desc, bool optional, int default_value)
      {
         var parameter = new Parameter(Parameter.Type.INT, name, desc, optional, default_value.ToString());
         Add(parameter);
      }

      /// <summary>
      /// Registers a FLOAT parameter; its default is rendered with the invariant culture set in the
      /// constructor.
      /// </summary>
      public void AddDouble(string name, string desc, bool optional, double default_value)
      {
         var parameter = new Parameter(Parameter.Type.FLOAT, name, desc, optional, default_value.ToString());
         Add(parameter);
      }

      /// <summary>
      /// Flags are always optional with default 'false'; Parse stores 'true' when the flag appears.
      /// </summary>
      public void AddFlag(string name, string desc)
      {
         var parameter = new Parameter(Parameter.Type.FLAG, name, desc, true, "false");
         Add(parameter);
      }

      /// <summary>
      /// Enums are always mandatory. The allowed values travel comma-joined through the
      /// default_value argument and are split back in the Parameter constructor.
      /// </summary>
      public void AddEnum(string name, string desc, List<string> valid)
      {
         var parameter = new Parameter(Parameter.Type.ENUM, name, desc, false, String.Join(",", valid.ToArray()));
         Add(parameter);
      }

      /// <summary>
      /// Throws ToolBaseException if the same name is declared twice.
      /// </summary>
      protected void Add(Parameter parameter)
      {
         if (parameters.ContainsKey('-'+parameter.name))
         {
            throw new ToolBaseException("Parameter '" + parameter.name + "' declared more than once.");
         }

         parameters.Add('-'+parameter.name, parameter);
      }

      public void PrintHelp()
      {
         // The description column is sized from the longest name and placeholder. The text '  -'
         // plus name plus ' <' plus placeholder plus '>' is name + placeholder + 6 characters, and
         // one more space separates it from the description. For example, 'in' with 'file' gives
         // 13, which is above the minimum of 12.
         int max_name_length = 0;
         int max_arg_length  = 0;
         foreach (KeyValuePair<string, Parameter> entry in parameters)
         {
            max_name_length = Math.Max(max_name_length, entry.Value.name.Length);
            max_arg_length  = Math.Max(max_arg_length, entry.Value.arg_name.Length);
         }
         int offset = Math.Max(12, max_name_length + max_arg_length + 7);

         Console.WriteLine(name + " -- " + short_desc + " (version " + version + ")");
         Console.WriteLine();
         Console.WriteLine(desc);

         // Mandatory parameters are listed first and optional ones second, each in dictionary
         // enumeration order; a section heading is printed only when its first member appears.
         int mandatory_count = 0;
         foreach (KeyValuePair<string, Parameter> entry in parameters)
         {
            if (entry.Value.optional == false)
            {
               if (mandatory_count == 0)
               {
                  Console.WriteLine();
                  Console.WriteLine("Mandatory parameters:");
               }
               Console.WriteLine(("  -" + entry.Value.name + " <" + entry.Value.arg_name + ">").PadRight(offset) + entry.Value.desc);
               if (entry.Value.type == Parameter.Type.ENUM)
               {
                  // Allowed values are shown only in this section, since AddEnum never creates an
                  // optional enum.
                  Console.WriteLine("".PadRight(offset) + "Valid: '" + string.Join(",", entry.Value.valid.ToArray()) + "'");
               }
               mandatory_count++;
            }
         }

         int optional_count = 0;
         foreach (KeyValuePair<string, Parameter> entry in parameters)
         {
            if (entry.Value.optional == true)
            {
               if (optional_count == 0)
               {
                  Console.WriteLine();
                  Console.WriteLine("Optional parameters:");
               }
               if (entry.Value.arg_name.Length == 0)
               {
                 Console.WriteLine(("  -" + entry.Value.name).PadRight(offset) + entry.Value.desc);
               }
               else
               {
                  Console.WriteLine(("  -" + entry.Value.name + " <" + entry.Value.arg_name + ">").PadRight(offset) + entry.Value.desc);
               }
               // Optional entries show their default, which for flags is 'false'.
               Console.WriteLine("".PadRight(offset) + "Default value: '" + entry.Value.default_value + "'");
               optional_count++;
            }
         }

         Console.WriteLine();
         Console.WriteLine("Special parameters:");
         Console.WriteLine("  --help".PadRight(offset) + "Shows this help and exits.");
         Console.WriteLine("  --version".PadRight(offset) + "Prints version and exits.");
         Console.WriteLine("  --tdx".PadRight(offset) + "Writes a Tool Defition Xml file. The file name is the application name appended with '.tdx'.");
         Console.WriteLine();
      }

      public void PrintVersion()
      {
         Console.WriteLine(name + " " + version);
      }

      /// <summary>
      /// Returns a map from bare parameter name to value for every declared parameter. Throws
      /// ToolBaseException on any unknown, repeated, malformed or missing argument.
      /// </summary>
      public Dictionary<string, string> Parse(string[] arg_array)
      {
         // check for '--help' or '--version'
         var args = new List<string>(arg_array);
         // These special switches are honored anywhere in the list, before any validation, and end
         // the process with exit code 0.
         if (args.Contains("--help") || args.Contains("--h") || args.Contains("-help"))
         {
            this.PrintHelp();
            Environment.Exit(0);
         }
         if (args.Contains("--version"))
         {
            this.PrintVersion();
            Environment.Exit(0);
         }
         if (args.Contains("--tdx"))
         {
            // The definition file is written next to the executable; its path is the entry
            // assembly location with '.tdx' appended.
            var filename = Assembly.GetEntryAssembly().Location + ".tdx";
            this.storeTDXml(filename);
            Environment.Exit(0);
         }

         // parse
         var parsed = new Dictionary<string,string>();
         var given = new List<string>();
         for (int i = 0; i < args.Count; ++i)
         {
            var name = args[i];

            // Every position the loop lands on must be a parameter name, because values are
            // skipped by the ++i after each one is stored.
            if (name[0] != '-')
            {
               throw new ToolBaseException("Trailing parameter '" + name + "' given.");
            }

            if (! this.parameters.ContainsKey(name))
            {
               throw new ToolBaseException("Unknown parameter '" + name + "' given.");
            }
            var parameter = this.parameters[name];

            if (parameter.type != Parameter.Type.FLAG)
            {
               // parameter needs an argument; a negative number is an argument, not a parameter
               double number;
               // The next token counts as a missing argument when it starts with '-', unless it is
               // exactly '-' or parses as a number. For example, '-n -5' is accepted but '-n -x'
               // is not.
               if (i+1 >= args.Count || (args[i+1] != "-" && args[i+1][0] == '-' && !double.TryParse(args[i+1], out number)))
               {
                  throw new ToolBaseException("Parameter '" + name + "' given without argument.");
               }
            }
            // Duplicates are tracked by bare name in given, which the final pass also uses to
            // apply defaults and catch missing mandatory parameters.
            if (given.Contains(parameter.name))
            {
               throw new ToolBaseException("Parameter '" + name + "' given more than once.");
            }
            given.Add(parameter.name);

            // merge argument strings to a track list
            if (parameter.type == Parameter.Type.INFILELIST)
            {
               // j counts the following tokens that do not start with '-'. With two or more, they
               // are joined by tabs into args[i+1] and the rest are removed, so the single-value
               // storing step below still applies. For example, '-in a b c' leaves a, b and c
               // tab-joined in args[i+1].
               int j = 0;
               for (; i+j+1 < args.Count && args[i+j+1][0] != '-'; ++j)
               {}
               if (j > 1)
               {
                  string t = string.Join("\t", args.GetRange(i+1,j).ToArray());
                  args[i+1] = t;
                  args.RemoveRange(i+2, j-1);
               }
               // Readability is tested by opening and closing each listed file, and any failure
               // becomes a ToolBaseException naming that file.
               if (parameter.data["check_readable"] == "true")
               {
                  foreach (string f in args[i+1].Split('\t'))
                  {
                     try
                     {
                        var stream = new FileStream(f, FileMode.Open, FileAccess.Read);
                        stream.Close();
                     } catch {
                        throw new ToolBaseException("Input file '" + f + "' given for parameter '" + name + "' is not readable.");
                     }
                  }
               }
            }

            // check infile
            if (parameter.type == Parameter.Type.INFILE && parameter.data["check_readable"] == "true" && args[i+1] != "-")
            {
               // Reached only for INFILE values with the readable check enabled and other than
               // '-'; the file is opened and closed at once.
               try
               {
                  var stream = new FileStream(args[i+1], FileMode.Open, FileAccess.Read);
                  stream.Close();
               } catch {
                  throw new ToolBaseException("Input file '" + args[i+1] + "' given for parameter '" + name + "' is not readable.");
               }
            }

            // check outfile
            if (parameter.type == Parameter.Type.OUTFILE && parameter.data["check_writable"] == "true" && File.Exists(args[i+1]))
            {
               // Only an existing output file is checked, and only for the ReadOnly attribute, so
               // a path to a file that does not exist passes.
               FileAttributes attrib = File.GetAttributes(args[i+1]);
               if ((attrib & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
               {
                  throw new ToolBaseException("Output file '" + args[i+1] + "' given for parameter '" + name + "' is not writable.");
               }
            }

            // check the int paramater
            if (parameter.type == Parameter.Type.INT)
            {
               try
               {
                  // Convert.ToInt32 throws on non-numeric text or on values outside Int32 range.
                  // Only convertibility is tested; the original string is what gets stored.
                  Convert.ToInt32(args[i+1]);
               } catch {
                  throw new ToolBaseException("Value '" + args[i+1] + "' given for parameter '" + name + "' cannot be converted to integer.");
               }
            }

            // check the float paramater
            if (parameter.type == Parameter.Type.FLOAT)
            {
               try
               {
                  // Parsed with the invariant culture set in the constructor, so '.' is the
                  // decimal separator. Only convertibility is checked, and the string is stored
                  // unchanged.
                  Convert.ToDouble(args[i+1]);
               } catch {
                     throw new ToolBaseException("Value '" + args[i+1] + "' given for parameter '" + name + "' cannot be converted to float.");
               }
            }

            // check the enum paramater
            if (parameter.type == Parameter.Type.ENUM && ! parameter.valid.Contains(args[i+1]))
            {
               // The value must match an allowed value exactly, including case.
               throw new ToolBaseException("Value '" + args[i+1] + "' given for parameter '" + name + "' is not valid. Valid are: '" + string.Join(",", parameter.valid.ToArray()) + "'.");
            }

            // store values
            if (parameter.type == Parameter.Type.FLAG)
            {
               parsed.Add(parameter.name, "true");
            }
            else
            {
               // The value is stored as given, and ++i skips past it so the loop resumes at the
               // next name.
               parsed.Add(parameter.name, args[i+1]);
               ++i;
            }
         }

         // check if all manatory parameter were given
         foreach (KeyValuePair<string, Parameter> entry in this.parameters)
         {
            // Omitted optional parameters receive their default, for example '' for an optional
            // string added without one; an omitted mandatory parameter throws.
            if (! given.Contains(entry.Value.name))
            {
               if (entry.Value.optional == true)
               {
                  parsed.Add(entry.Value.name, entry.Value.default_value);
               }
               else
               {
                  throw new ToolBaseException("Mandatory parameter '" + entry.Value.name + "' not given.");
               }
            }
         }

         return parsed;
      }

      /// <summary>
      /// Writes an XML description of the tool, overwriting any existing file. Each parameter
      /// becomes one element named after its type, holding its description, its optional marker or
      /// default, and any enum values.
      /// </summary>
      public void storeTDXml(string filename)
      {
         System.IO.StreamWriter file = File.CreateText(filename);
         file.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
         file.WriteLine("<TDX version=\"1\">");
         file.WriteLine(string.Format("  <Tool name=\"{0}\" version=\"{1}\">", this.name, this.version));
         file.WriteLine(string.Format("    <Description>{0}</Description>", this.desc));
         foreach (Parameter parameter in this.parameters.Values)
         {
            // Builds the element name from the enum name: INFILELIST becomes 'InfileList' and
            // FLOAT becomes 'Float'.
            string t = parameter.type.ToString().ToLower();
            t = char.ToUpper(t[0]) + t.Substring(1);
            t = t.Replace("list", "List");
            file.WriteLine(string.Format("    <{0} name=\"{1}\">", t, parameter.name));
            file.WriteLine(string.Format("      <Description>{0}</Description>", parameter.desc));
            switch (parameter.type)
            {
            case Parameter.Type.STRING:
            case Parameter.Type.INT:
            case Parameter.Type.FLOAT:
                // Only value-typed parameters record their default; file parameters get a bare
                // Optional element, and flags get no marker at all.
                if (parameter.optional)
                {
                  file.WriteLine(string.Format("      <Optional defaultValue=\"{0}\" />", parameter.default_value));
                }
                break;
            case Parameter.Type.INFILE:
            case Parameter.Type.OUTFILE:
            case Parameter.Type.INFILELIST:
               if (parameter.optional)
               {
                  file.WriteLine("      <Optional />");
               }
               break;
            case Parameter.Type.ENUM:
               foreach(string value in parameter.valid)
               {
                  file.WriteLine(string.Format("      <Value>{0}</Value>", value));
               }
               break;
            }
            file.WriteLine(string.Format("    </{0}>", t));
         }
         file.WriteLine("  </Tool>");
         file.WriteLine("</TDX>");
         file.Close();
      }
	}




   /// <summary>
   /// Signals a command-line or declaration error; Exec reports it with a hint to use --help.
   /// </summary>
   public class ToolBaseException : System.Exception
   {
      public ToolBaseException(string message) : base(message)
      {}
   }




   /// <summary>
   /// Exec reports this as a tool failure, printing only its message.
   /// </summary>
   public class ToolFailedException : System.Exception
   {
      public ToolFailedException(string message) : base(message)
      {}
   }


}
