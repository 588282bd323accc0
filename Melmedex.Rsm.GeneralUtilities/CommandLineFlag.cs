namespace Melmedex.Rsm.GeneralUtilities
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    #endregion

    /// <summary>
    /// CommandLineFlag describes arguments and options that can be parsed from the command line.
    /// </summary>
    public class CommandLineFlag
    {
        private CommandLineFlag(string shortDescription)
        {
            this.Flag = null;
            this.ShortFlag = null;
            this.ShortDescription = shortDescription;
            this.HasValue = false;
            this.Required = false;
            this.ParsedValue = null;
            this.ParsingFunction = null;
            this.DefaultValue = null;
            this.Set = false;
            this.Position = PositionRequirement.None;
            this.Delimiter = null;
            this.ListSeparator = null;
            // Defaults to true; only the constructor taking a parsing function switches it off,
            // and only when no separator is given.
            this.UseListParsing = true;
            this.PositionValue = null;
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineFlag class without a value.
        /// </summary>
        /// <param name="flag">The flag to identify the option by (Ie /f, --file)</param>
        /// <param name="shortDescription">A very short description of what the flag does.</param>
        public CommandLineFlag(string flag, string shortDescription)
            : this(shortDescription)
        {
            this.Flag = flag;
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineFlag class.
        /// </summary>
        /// <param name="valueName">The name of the value</param>
        /// <param name="required">Whether or not this command line argument is required.</param>
        /// <param name="positionRequirement">Is there a position requirement for this argument.</param>
        /// <param name="delimiter">Delimiter to find the start of this argument.</param>
        /// <param name="isParameterList">Will take from the end to the delimiter or end of the flag with that type</param>
        /// <param name="positionValue">The position requirement value to be used with the parameter movement</param>
        /// <param name="shortDescription">A very short description of what the flag does.</param>
        /// <param name="longDescription">The long description of what this flag is used for.</param>
        /// <param name="valueType">The type of the value required by the flag.</param>
        /// <param name="listSeparator">If the type is a list type than there needs to be defined separator.</param>
        /// <param name="defaultValue">The default value of this flag</param>
        public CommandLineFlag(
            string valueName,
            bool required,
            PositionRequirement positionRequirement,
            string delimiter,
            bool isParameterList,
            int? positionValue,
            string shortDescription,
            string longDescription,
            Type valueType,
            char? listSeparator,
            object defaultValue)
            : this(shortDescription)
        {
            this.ValueName = valueName;
            this.Required = required;
            this.Position = positionRequirement;
            this.LongDescription = longDescription;
            this.DefaultValue = defaultValue;
            this.ValueType = valueType;
            this.IsParams = isParameterList;
            this.PositionValue = positionValue;
            this.ListSeparator = listSeparator;

            this.HasValue = true;

            if (positionRequirement == PositionRequirement.End)
            {
                // End counts backwards from the last argument, so only 0 or a negative offset is
                // accepted; a missing value is rejected here too, before the general Start/End
                // check below.
                if (!positionValue.HasValue || positionValue.Value > 0)
                {
                    throw new ArgumentException("Position value must be 0 or negative when using PositionRequirement.End");
                }
            }

            // For Start and AfterDelimiter a missing or negative offset is rejected; 0 means the
            // first argument, or the first argument after the delimiter.
            if ((positionRequirement == PositionRequirement.Start || positionRequirement == PositionRequirement.AfterDelimiter) && (!positionValue.HasValue || positionValue.Value < 0))
            {
                throw new ArgumentException("Position value must be 0 or positive when using PositionRequirement.Start or AfterDelimiter");
            }

            if (positionRequirement == PositionRequirement.Start || positionRequirement == PositionRequirement.End)
            {
                if (!positionValue.HasValue)
                {
                    throw new ArgumentException("Position requirement Start or End requires position value to be set.");
                }

                // Start and End are located by offset alone, so a delimiter would be
                // contradictory; whitespace-only delimiters count as absent.
                if (!string.IsNullOrWhiteSpace(delimiter))
                {
                    throw new ArgumentException("Delimiter can not be used with position Start or End");
                }
            }

            if (positionRequirement == PositionRequirement.AfterDelimiter)
            {
                if (string.IsNullOrWhiteSpace(delimiter))
                {
                    throw new ArgumentException("Position requirement AfterDelimiter requires delimiter.");
                }

                // The check above has already thrown for blank input, so this always stores the
                // given delimiter. For every other position requirement Delimiter stays null.
                this.Delimiter = string.IsNullOrWhiteSpace(delimiter) ? null : delimiter;
            }

            if (isParameterList)
            {
                // A parameter list swallows every remaining argument, so it must be the very last
                // one (End with offset 0) or run on after a delimiter; End with offset -1 is
                // rejected.
                if (!((positionRequirement == PositionRequirement.End && positionValue == 0) || positionRequirement == PositionRequirement.AfterDelimiter))
                {
                    throw new ArgumentException("IsParams can only be used when the argument is the last argument, or after a delimiter.");
                }
            }

            // IsList reads ValueType and UseListParsing, so this check must stay after ValueType
            // is assigned above.
            if (isParameterList && !this.IsList)
            {
                throw new ArgumentException("IsParams can only be used when the type is a list Type.");
            }

            // A list that is not a parameter list arrives as one argument and has to be split,
            // which needs a separator character.
            if (this.IsList && !isParameterList && !this.ListSeparator.HasValue)
            {
                throw new ArgumentException("List separator must be specified for List types that aren't parameters");
            }
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineFlag class.
        /// </summary>
        /// <param name="flag">The flag to identify the option by (Ie /f, --file)</param>
        /// <param name="valueName">The name of the argument to be put as a place holder in the usage description.</param>
        /// <param name="required">Whether or not this command line argument is required.</param>
        /// <param name="shortDescription">A very short description of what the flag does.</param>
        /// <param name="longDescription">The long description of what this flag is used for.</param>
        /// <param name="valueType">The type of the value required by the flag.</param>
        /// <param name="listSeparator">If the type is a list type than there needs to be defined separator.</param>
        /// <param name="defaultValue">The default value of this flag</param>
        public CommandLineFlag(string flag, string valueName, bool required, string shortDescription, string longDescription, Type valueType, char? listSeparator, object defaultValue)
            : this(flag, shortDescription)
        {
            this.ValueName = valueName;
            this.Required = required;
            this.LongDescription = longDescription;
            this.ListSeparator = listSeparator;
            this.HasValue = true;

            this.ValueType = valueType;

            // This throws when the default is null for a value type that is not Nullable<T>, such
            // as int; Nullable<T> and reference types may have a null default.
            if (defaultValue == null && valueType.IsValueType && Nullable.GetUnderlyingType(valueType) == null)
            {
                throw new InvalidOperationException("Can not set null default for a non nullable type");
            }

            // IsList needs ValueType already assigned, so this check must follow that assignment.
            if (IsList && !ListSeparator.HasValue)
            {
                throw new ArgumentException("List separator must be specified for List types that aren't parameters");
            }

            // The default is stored only after every check has passed.
            this.DefaultValue = defaultValue;
        }

        /// <summary>
        /// Initializes a new instance of the CommandLineFlag class.
        /// </summary>
        /// <param name="flag">The flag to identify the option by (Ie /f, --file)</param>
        /// <param name="valueName">The name of the argument to be put as a place holder in the usage description.</param>
        /// <param name="required">Whether or not this command line argument is required.</param>
        /// <param name="shortDescription">A very short description of what the flag does.</param>
        /// <param name="longDescription">The long description of what this flag is used for.</param>
        /// <param name="valueType">The type of the value required by the flag.</param>
        /// <param name="listSeparator">If the type is a list type than there needs to be defined separator.</param>
        /// <param name="function">Options parsing function specified by the developer.</param>
        /// <param name="defaultValue">The default value of this flag.</param>
        public CommandLineFlag(string flag, string valueName, bool required, string shortDescription, string longDescription, Type valueType, char? listSeparator, ParsingFunction function, object defaultValue)
            : this(flag, shortDescription)
        {
            this.ValueName = valueName;
            this.Required = required;
            this.LongDescription = longDescription;
            this.ListSeparator = listSeparator;
            this.HasValue = true;
            this.ValueType = valueType;
            this.ParsingFunction = function;

            // This constructor exists to supply a custom parser, so a null function is refused
            // outright.
            if (this.ParsingFunction == null)
            {
                throw new ArgumentException("Parsing function not allowed to be null");
            }

            // With no separator the custom function receives the whole raw value, and IsList
            // becomes false even for a List<> type, so the separator check below cannot fire for
            // this constructor.
            if (!listSeparator.HasValue)
            {
                this.UseListParsing = false;
            }

            // Same Nullable<T> check as in the constructor without a parsing function.
            if (defaultValue == null && valueType.IsValueType && Nullable.GetUnderlyingType(valueType) == null)
            {
                throw new InvalidOperationException("Can not set null default for a non nullable type");
            }

            if (IsList && !ListSeparator.HasValue)
            {
                throw new ArgumentException("List separator must be specified for List types that aren't parameters");
            }

            this.DefaultValue = defaultValue;
        }

        /// <summary>
        /// Gets the flag.
        /// </summary>
        public string Flag
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the value name.
        /// </summary>
        public string ValueName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the short description.
        /// </summary>
        public string ShortDescription
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the long description.
        /// </summary>
        public string LongDescription
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is required.
        /// </summary>
        public bool Required
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a value.
        /// </summary>
        public bool HasValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the type of the value.
        /// </summary>
        public Type ValueType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets to what value to use if this command is not specified.
        /// </summary>
        public object DefaultValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the custom parsing function for parsing the argument.
        /// </summary>
        public ParsingFunction ParsingFunction
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the position requirement.
        /// </summary>
        public PositionRequirement Position
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets what the list separator is for lists
        /// </summary>
        public char? ListSeparator
        {
            get;
            private set;
        }

        /// <summary>
        /// gets whether or not we are parsing a list type with the parser or not.
        /// </summary>
        public bool UseListParsing
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this flag has been set or not.
        /// </summary>
        public bool Set
        {
            get;
            internal set;
        }

        internal object ParsedValue
        {
            get;
            set;
        }

        internal string ShortFlag
        {
            get;
            set;
        }

        internal string Delimiter
        {
            get;
            private set;
        }

        internal int? PositionValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the type is a List
        /// </summary>
        internal bool IsList
        {
            get
            {
                // Only List<> itself matches: the open generic definition must be assignable from
                // List<>, so IList<T>, arrays and other collections are treated as single values.
                // A flag without a value is never a list.
                return this.HasValue && this.UseListParsing && this.ValueType.IsGenericType && this.ValueType.GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>));
            }
        }

        internal bool IsParams
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the internal type of the flag.  Lists will return the type of the list, otherwise it will
        /// return ValueType
        /// </summary>
        internal Type InternalType
        {
            get
            {
                // there should only be one generic type argument.
                return this.IsList ? this.ValueType.GetGenericArguments()[0] : this.ValueType;
            }
        }

        /// <summary>
        /// Gets the default value as a string.
        /// </summary>
        internal string DefaultValueString
        {
            get
            {
                if (this.IsList)
                {
                    string defString = string.Empty;
                    if (this.DefaultValue == null)
                    {
                        return defString;
                    }

                    // Only a default stored as List<object> is shown; a typed default such as
                    // List<int> fails the cast and is shown as an empty string.
                    List<object> defaultList = this.DefaultValue as List<object>;

                    if (defaultList == null)
                    {
                        return defString;
                    }

                    foreach (object obj in defaultList)
                    {
                        // Null items add nothing, not even a separator. For items 1, null, 3 the
                        // text builds as "1,3," and is trimmed to "1,3".
                        defString += obj == null ? string.Empty : obj + @",";
                    }

                    // Removes only the trailing commas left after the last item. The separator is
                    // always a comma here, whatever ListSeparator is set to.
                    return defString.TrimEnd(new char[] { ',' });
                }
                else
                {
                    return this.DefaultValue != null ? this.DefaultValue.ToString() : string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets a list of items of the specified type.  The type supplied must match
        /// the internal type and the option must be flagged as a list option.
        /// </summary>
        /// <typeparam name="T">The type the user wants the list values to be.</typeparam>
        /// <seealso cref="CommandLineParser.Result"/>
        /// <returns>Generic list type of the type requested</returns>
        public List<T> GetListOfType<T>()
        {
            // T must be exactly the element type; no base types or conversions are accepted.
            if (typeof(T) != this.InternalType)
            {
                throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "Wrong type for 'GetListOfType', won't convert from {0} to {1}", this.InternalType, typeof(T)));
            }

            if (!this.IsList)
            {
                throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "Can not call GetListOfType on a Flag that is not a List type."));
            }

            // The parsed value must be a List<object>; a list of any other element type gets the
            // same exception as an unset value.
            List<object> parsed = this.ParsedValue as List<object>;

            if (parsed == null)
            {
                // if default is not set then this uninitialized value should
                // never be used.
                throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "Input Value or Default value has issue being converted for {0}.", this.Flag));
            }

            // OfType drops any items that are null or not of type T, so the result can be shorter
            // than the parsed list.
            return parsed.OfType<T>().ToList();
        }

        /// <summary>
        /// Gets the type into the value of this argument was supposed to be parsed into.
        /// </summary>
        /// <typeparam name="T">The type you want it to be gotten as</typeparam>
        /// <seealso cref="CommandLineParser.Result"/>
        /// <returns>T</returns>
        public T GetValueOfType<T>()
        {
            // The type must match exactly, so a flag of type int cannot be read as long or object.
            if (typeof(T) != this.InternalType)
            {
                throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "Wrong type for 'GetValueOfType', won't convert from {0} to {1}", this.InternalType, typeof(T)));
            }

            if (this.IsList)
            {
                throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "Can not call GetValueOfType on a Flag {0} that is a List type.", this.ValueName));
            }

            if (this.ParsedValue == null)
            {
                throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "The parsed Value of {0} was null.  Check your defaults.", this.ValueName));
            }

            // A plain unboxing cast; it succeeds because the parser stored a value of exactly
            // InternalType.
            return (T)this.ParsedValue;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            CommandLineFlag flag = obj as CommandLineFlag;
            if (flag == null)
            {
                return false;
            }

            // This calls the overloaded == below, not reference equality, so two separate flags
            // with the same Flag and ValueName are equal.
            return flag == this;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the same fields that == compares: Flag, or ValueName when Flag is null, which
            // keeps equal flags hashing alike.
            string flag = this.Flag;
            if (flag == null)
            {
                flag = this.ValueName ?? string.Empty;
            }

            return flag.GetHashCode();
        }

        /// <inheritdoc />
        public static bool operator ==(CommandLineFlag firstFlag, CommandLineFlag secondFlag)
        {
            // If both are null, or both are same instance, return true.
            if (object.ReferenceEquals(firstFlag, secondFlag))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)firstFlag == null) || ((object)secondFlag == null))
            {
                return false;
            }

            // Return true if the fields match:
            return firstFlag.Flag == secondFlag.Flag && firstFlag.ValueName == secondFlag.ValueName;
        }

        /// <inheritdoc />
        public static bool operator !=(CommandLineFlag firstFlag, CommandLineFlag secondFlag)
        {
            return !(firstFlag == secondFlag);
        }

        /// <summary>
        /// Attempts to match a command line flag
        /// </summary>
        /// <param name="commandLineFlag">The passed in flag</param>
        /// <returns>T/F if it matched</returns>
        internal bool MatchesFlag(string commandLineFlag)
        {
            // if he picked the exact flag return true.
            if (commandLineFlag.Equals(this.Flag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // are we testing against a short flag.
            if (!string.IsNullOrWhiteSpace(this.ShortFlag))
            {
                // Any prefix of Flag at least as long as ShortFlag is accepted as an
                // abbreviation. For Flag "--file" and ShortFlag "--f" the loop accepts
                // "--f", "--fi" and "--fil", the full flag having matched above.
                if (this.Flag.StartsWith(this.ShortFlag, StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = this.ShortFlag.Length; i < this.Flag.Length; i++)
                    {
                        if (commandLineFlag.Equals(this.Flag.Substring(0, i), StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }

                // Covers a short flag that is not a prefix of Flag, such as "-x" for "--extract".
                return commandLineFlag.Equals(this.ShortFlag, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Without a short flag only the exact match above counts, so abbreviations are
                // never accepted.
                return false;
            }
        }
    }
}
