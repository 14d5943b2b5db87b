/*
 * Keeps a registry of named commands, each a definition paired with a handler delegate, and runs
 * them on request. Host code registers and removes commands with AddCommand and DeleteCommand.
 * Remote callers use GetCommandDefinitions to discover them and ExecuteCommand to run one by name
 * with key/value parameters. All of these share one dictionary keyed by command name. The single
 * instance serves every caller, and the attribute leaves WCF concurrency at its default of one
 * call at a time.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using IxlaNo.Logging;

namespace IxlaNo.Administration
{
    /// <summary>
    /// This class is defined as a single instance service, which is accessible by
    /// all request callers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class GenericCommandService : IGenericCommand
    {
        /// <summary>
        /// Keys are command names compared with the default ordinal comparer, so names differing
        /// only in case are separate commands.
        /// </summary>
        private Dictionary<string,CommandMapping> _commands = new Dictionary<string,CommandMapping>();

        /// <summary>
        /// Copies the mappings to an array and projects each to its definition; with no commands
        /// registered the result is an empty array.
        /// </summary>
        public CommandDefinition[] GetCommandDefinitions()
        {
            var mappingArray = new CommandMapping[_commands.Count];
            _commands.Values.CopyTo(mappingArray, 0);
            return Array.ConvertAll(mappingArray, new Converter<CommandMapping,CommandDefinition>(ConvertMappingToDefinition));
        }

        public void AddCommand(CommandDefinition definition, CommandHandler handler)
        {
            if( definition == null )
            {
                throw new ArgumentNullException("definition");
            }
            if( handler == null )
            {
                throw new ArgumentNullException("handler");
            }
            if( string.IsNullOrEmpty(definition.Name) )
            {
                throw new ArgumentNullException("definition.Name");
            }
            // A name can be registered only once; replacing a handler requires DeleteCommand
            // first.
            if( _commands.ContainsKey(definition.Name) )
            {
                throw new InvalidOperationException(string.Format("Command mapping already created for: {0}", definition.Name));
            }
            var mapping = new CommandMapping(definition, handler);
            _commands.Add(definition.Name, mapping);
        }

        public void DeleteCommand(string commandName)
        {
            if( string.IsNullOrEmpty(commandName) )
            {
                throw new ArgumentNullException("commandName");
            }
            if( !_commands.ContainsKey(commandName) )
            {
                throw new InvalidOperationException(string.Format("Command does not exist: {0}", commandName));
            }
            _commands.Remove(commandName);
        }

        public CommandResult ExecuteCommand(string name, KeyValuePair<string,string>[] parameters)
        {
            if( string.IsNullOrEmpty(name) )
            {
                throw new ArgumentNullException("name");
            }
            if( parameters == null )
            {
                throw new ArgumentNullException("parameters");
            }
            if( _commands.ContainsKey(name) == false )
            {
                throw new InvalidOperationException(string.Format("Command not found : {0}", name));
            }

            // Parameters are rebuilt into a fresh dictionary so the handler can look them up by
            // name; e.g. [(a,1),(a,2)] throws on the second a instead of overwriting the first.
            var parameterDictionary = new Dictionary<string,string>();
            foreach( var pair in parameters )
            {
                if( parameterDictionary.ContainsKey(pair.Key) )
                {
                    throw new InvalidOperationException(string.Format("Duplicate parameter specification: {0}", pair.Key));
                }
                parameterDictionary.Add( pair.Key, pair.Value );
            }
            // The handler's result, or any exception it throws, passes straight back to the
            // caller.
            return _commands[name].CommandHandler( parameterDictionary );
        }

        private CommandDefinition ConvertMappingToDefinition(CommandMapping mapping)
        {
            return mapping.CommandDefintion;
        }
    }

    public delegate CommandResult CommandHandler(Dictionary<string,string> parameters);

    /// <summary>
    /// Pairs one definition with the delegate that executes it; the registry key is the
    /// definition's Name as it was at registration.
    /// </summary>
    public class CommandMapping
    {
        private CommandDefinition _commandDefintion;
        private CommandHandler _commandHandler;

        public CommandMapping(CommandDefinition definition, CommandHandler handler)
        {
            _commandDefintion = definition;
            _commandHandler = handler;
        }

        public CommandDefinition CommandDefintion
        {
            get { return _commandDefintion; }
            set { _commandDefintion = value; }
        }

        public CommandHandler CommandHandler
        {
            get { return _commandHandler; }
            set { _commandHandler = value; }
        }
    } // class CommandMapping

} // namespace IxlaNo.Administration
