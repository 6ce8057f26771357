// Stand-in for the command-line parsing library's attributes: only the members that the
// programs' Arguments class uses.
using System;

namespace CommandLineParser.Arguments
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ArgumentAttribute : Attribute
    {
        public ArgumentAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public string Description { get; set; }
    }

    /// <summary>A switch sets its bool property to true when it is given.</summary>
    public class SwitchArgumentAttribute : ArgumentAttribute
    {
        public SwitchArgumentAttribute(char shortName, string longName, bool defaultValue) : base(shortName, longName)
        {
            DefaultValue = defaultValue;
        }

        public bool DefaultValue { get; private set; }
    }

    /// <summary>A file argument takes the next word as a FileInfo.</summary>
    public class FileArgumentAttribute : ArgumentAttribute
    {
        public FileArgumentAttribute(char shortName, string longName) : base(shortName, longName)
        {
        }

        public bool FileMustExist { get; set; }
    }
}

namespace CommandLineParser.Validation
{
    public enum EArgumentGroupCondition
    {
        AtLeastOneUsed
    }

    /// <summary>Arguments: short names separated by commas.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ArgumentGroupCertificationAttribute : Attribute
    {
        public ArgumentGroupCertificationAttribute(string arguments, EArgumentGroupCondition condition)
        {
            Arguments = arguments;
            Condition = condition;
        }

        public string Arguments { get; private set; }
        public EArgumentGroupCondition Condition { get; private set; }
    }

    /// <summary>Arguments of the first group may not be used with arguments of the second.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DistinctGroupsCertificationAttribute : Attribute
    {
        public DistinctGroupsCertificationAttribute(string argumentsGroup1, string argumentsGroup2)
        {
            ArgumentsGroup1 = argumentsGroup1;
            ArgumentsGroup2 = argumentsGroup2;
        }

        public string ArgumentsGroup1 { get; private set; }
        public string ArgumentsGroup2 { get; private set; }
    }
}

namespace CommandLineParser.Exceptions
{
    /// <summary>The base of every parse error; its message is meant for the user.</summary>
    public class CommandLineException : Exception
    {
        public CommandLineException(string message) : base(message)
        {
        }
    }
}
