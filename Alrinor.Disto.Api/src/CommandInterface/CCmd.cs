using System.Collections.Generic;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.CommandInterface
{
    /// <summary>
    /// A command as the device receives it: the command word, its ECommand, and its parameters,
    /// either as an ordered list of values or keyed by data identifier. Execute answers it with the
    /// reply message.
    /// </summary>
    internal abstract class CCmd
    {
        #region attributes
        private readonly string _CommandStr;
        private readonly ECommand _Command;
        private readonly List<CToken> _ValueParams;
        private readonly Dictionary<EDataIdentifier, CToken> _DataParams;
        #endregion

        #region Properties
        public ECommand Command
        {
            get { return _Command; }
        }

        /// <summary>
        /// The command word as received, for example "gms".
        /// </summary>
        public string CommandStr
        {
            get { return _CommandStr; }
        }

        /// <summary>
        /// Empty when the parameters came as pairs.
        /// </summary>
        public List<CToken> ValueParams
        {
            get { return _ValueParams; }
        }

        /// <summary>
        /// Empty when the parameters came as a list.
        /// </summary>
        public Dictionary<EDataIdentifier, CToken> DataParams
        {
            get { return _DataParams; }
        }
        #endregion

        #region Constructors
        protected CCmd(string p_CommandStr, ECommand p_Command, List<CToken> p_Params)
        {
            _CommandStr = p_CommandStr;
            _Command = p_Command;
            _ValueParams = p_Params;
            _DataParams = new Dictionary<EDataIdentifier, CToken>();
        }

        protected CCmd(string p_CommandStr, ECommand p_Command, Dictionary<EDataIdentifier, CToken> p_Params)
        {
            _CommandStr = p_CommandStr;
            _Command = p_Command;
            _ValueParams = new List<CToken>();
            _DataParams = p_Params;
        }

        /// <summary>
        /// A '#' string parameter becomes the single value parameter, as a str token.
        /// </summary>
        protected CCmd(string p_CommandStr, ECommand p_Command, string p_StringParam)
            : this(p_CommandStr, p_Command, new List<CToken>())
        {
            _ValueParams.Add(new CToken(ETokenKind.str, p_StringParam, 0));
        }
        #endregion

        /// <summary>
        /// Runs the command and returns the reply to send back.
        /// </summary>
        public abstract Message Execute(StateMachineContext p_Context);
    }
}
