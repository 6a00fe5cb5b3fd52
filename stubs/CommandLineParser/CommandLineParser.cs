// Stand-in for the CommandLineArgumentsParser package (not served): reads "-x value" and "--name value" pairs
// into the properties of an object that carry argument attributes.
using System.ComponentModel;
using System.Reflection;
using CommandLineParser.Arguments;
using CommandLineParser.Exceptions;

namespace CommandLineParser
{
    public class CommandLineParser
    {
        private readonly List<(ValueArgumentAttribute Argument, PropertyInfo Property, object Target)> _arguments = new();

        public void ExtractArgumentAttributes(object target)
        {
            foreach (var property in target.GetType().GetProperties())
            {
                var argument = property.GetCustomAttribute<ValueArgumentAttribute>();
                if (argument != null) _arguments.Add((argument, property, target));
            }
        }

        public void ParseCommandLine(string[] args)
        {
            var given = new HashSet<ValueArgumentAttribute>();
            for (int i = 0; i < args.Length; i++)
            {
                var name = args[i];
                var found = _arguments.FirstOrDefault(a => name == "-" + a.Argument.ShortName || name == "--" + a.Argument.LongName);
                // An unknown name throws a plain CommandLineException in this stub, where the real
                // parser throws its UnknownArgumentException.
                if (found.Argument == null) throw new CommandLineException($"Unknown argument {name}.");
                if (++i == args.Length) throw new CommandLineException($"Argument {name} needs a value.");
                found.Property.SetValue(found.Target, found.Argument.Convert(args[i]));
                given.Add(found.Argument);
            }

            var missing = _arguments.FirstOrDefault(a => !a.Argument.Optional && !given.Contains(a.Argument));
            // A missing mandatory argument also throws a plain CommandLineException here, where
            // the real parser throws MandatoryArgumentNotSetException.
            if (missing.Argument != null) throw new CommandLineException($"Argument --{missing.Argument.LongName} is mandatory.");
        }

        public void ShowUsage()
        {
            Console.WriteLine("Usage:");
            foreach (var (argument, _, _) in _arguments)
                Console.WriteLine($"  -{argument.ShortName}, --{argument.LongName} <{argument.Type.Name}>  {argument.Description}{argument.Usage}");
        }
    }
}

namespace CommandLineParser.Arguments
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ValueArgumentAttribute : Attribute
    {
        public ValueArgumentAttribute(Type type, char shortName, string longName)
        {
            Type = type;
            ShortName = shortName;
            LongName = longName;
        }

        public Type Type { get; }
        public char ShortName { get; }
        public string LongName { get; }
        public string Description { get; set; }
        public bool Optional { get; set; } = true;

        internal virtual string Usage => "";

        internal virtual object Convert(string value)
        {
            try
            {
                return TypeDescriptor.GetConverter(Type).ConvertFromInvariantString(value);
            }
            catch (Exception e)
            {
                throw new CommandLineException($"Argument --{LongName}: '{value}' is no {Type.Name} ({e.Message}).");
            }
        }
    }

    public class EnumeratedValueArgumentAttribute : ValueArgumentAttribute
    {
        public EnumeratedValueArgumentAttribute(Type type, char shortName, string longName) : base(type, shortName, longName)
        {
        }

        /// <summary>
        /// The values the argument takes, separated by ';'.
        /// </summary>
        public string AllowedValues { get; set; }

        internal override string Usage => $" ({AllowedValues.Replace(";", ", ")})";

        internal override object Convert(string value)
        {
            if (!AllowedValues.Split(';').Contains(value))
                throw new CommandLineArgumentOutOfRangeException($"Argument --{LongName}: '{value}' is not one of {AllowedValues}.");
            return base.Convert(value);
        }
    }
}

namespace CommandLineParser.Exceptions
{
    public class CommandLineException : Exception
    {
        public CommandLineException(string message) : base(message)
        {
        }
    }

    public class CommandLineArgumentOutOfRangeException : CommandLineException
    {
        public CommandLineArgumentOutOfRangeException(string message) : base(message)
        {
        }
    }
}
