// Stand-in for the command-line parsing library's parser: reads the argument attributes of an
// object's properties, sets them from the words of a command line and writes the usage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;
using CommandLineParser.Validation;

namespace CommandLineParser
{
    public class CommandLineParser
    {
        private object _Target;
        private readonly List<KeyValuePair<ArgumentAttribute, PropertyInfo>> _Arguments = new List<KeyValuePair<ArgumentAttribute, PropertyInfo>>();

        public void ExtractArgumentAttributes(object parsingTarget)
        {
            _Target = parsingTarget;
            _Arguments.Clear();
            foreach (PropertyInfo property in parsingTarget.GetType().GetProperties())
            {
                foreach (ArgumentAttribute attribute in property.GetCustomAttributes(typeof(ArgumentAttribute), true))
                {
                    _Arguments.Add(new KeyValuePair<ArgumentAttribute, PropertyInfo>(attribute, property));
                }
            }
        }

        public void ParseCommandLine(string[] args)
        {
            var used = new HashSet<char>();
            foreach (var argument in _Arguments)
            {
                var switchArgument = argument.Key as SwitchArgumentAttribute;
                argument.Value.SetValue(_Target, switchArgument != null ? (object)switchArgument.DefaultValue : null, null);
            }

            for (int i = 0; i < args.Length; i++)
            {
                string word = args[i];
                var argument = _Arguments.FirstOrDefault(a =>
                    (word.Length == 2 && word[0] == '-' && word[1] == a.Key.ShortName) || word == "--" + a.Key.LongName);
                if (argument.Key == null)
                {
                    throw new CommandLineException(string.Format("Unknown argument: {0}", word));
                }

                var fileArgument = argument.Key as FileArgumentAttribute;
                if (fileArgument == null)
                {
                    argument.Value.SetValue(_Target, true, null);
                }
                else
                {
                    if (++i == args.Length)
                    {
                        throw new CommandLineException(string.Format("Value for argument {0} is missing.", word));
                    }

                    var file = new FileInfo(args[i]);
                    if (fileArgument.FileMustExist && !file.Exists)
                    {
                        throw new CommandLineException(string.Format("File {0} does not exist.", args[i]));
                    }
                    argument.Value.SetValue(_Target, file, null);
                }
                used.Add(argument.Key.ShortName);
            }

            Certify(used);
        }

        private void Certify(HashSet<char> used)
        {
            Func<string, bool> anyUsed = group => group.Split(',').Any(name => used.Contains(name.Trim()[0]));
            Type type = _Target.GetType();

            foreach (ArgumentGroupCertificationAttribute group in type.GetCustomAttributes(typeof(ArgumentGroupCertificationAttribute), true))
            {
                if (group.Condition == EArgumentGroupCondition.AtLeastOneUsed && !anyUsed(group.Arguments))
                {
                    throw new CommandLineException(string.Format("At least one of these arguments must be used: {0}.", group.Arguments));
                }
            }

            foreach (DistinctGroupsCertificationAttribute groups in type.GetCustomAttributes(typeof(DistinctGroupsCertificationAttribute), true))
            {
                if (anyUsed(groups.ArgumentsGroup1) && anyUsed(groups.ArgumentsGroup2))
                {
                    throw new CommandLineException(string.Format("Arguments of the groups {0} and {1} cannot be used together.", groups.ArgumentsGroup1, groups.ArgumentsGroup2));
                }
            }
        }

        public void ShowUsage()
        {
            Console.WriteLine("Usage:");
            foreach (var argument in _Arguments)
            {
                string value = argument.Key is FileArgumentAttribute ? " <file>" : string.Empty;
                Console.WriteLine("\t-{0}, --{1}{2}\t{3}", argument.Key.ShortName, argument.Key.LongName, value, argument.Key.Description);
            }
        }
    }
}
