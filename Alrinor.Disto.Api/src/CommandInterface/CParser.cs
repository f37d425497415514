/*
 * Turns one text line into either a device response or a command object by walking the lexer's
 * one-token lookahead. Translate needs a command name first; a ':' right after it marks a
 * response, whose payload is an ok mark, an error code, a string, or id:value pairs fed one by one
 * into a result builder chosen by the command and finally wrapped in a Response. Otherwise the
 * tokens after the name are parameters handed to the command factory as nothing, a string, an
 * identifier-to-value dictionary or a list. Each call resets the shared lexer, so one parser
 * instance handles one input at a time.
 */
using System;
using System.Collections.Generic;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api;

namespace Alrinor.Disto.Api.CommandInterface
{
	/// <summary>
	/// Recursive Descent Parser (RDP).
    /// Grammar from http://reports-archive.adm.cs.cmu.edu/anon/1995/CMU-CS-95-118.pdf
	/// </summary>
    internal class CParser
    {
        #region attributes
        /// <summary>
        /// Holds the read position and tokens of the input being parsed; every private method reads
        /// and advances this one instance, so their call order follows the token order.
        /// </summary>
        CLexer _Lexer;
        
        /// <summary>
        /// Builds command objects from a name and parsed parameters; only the command path of
        /// Translate uses it.
        /// </summary>
        ICommandFactory _CommandFactory;
        #endregion

        #region Constructors
        public CParser(ICommandFactory p_CommandFactory)
        {
            _CommandFactory = p_CommandFactory;
            _Lexer = new CLexer();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Reads only the first token, so "gms:1" and "gms" both give "gms"; a first token of any
        /// other kind throws with the lexer position.
        /// </summary>
        public string GetCommand(String p_Input)
        {
            _Lexer.Reset();
            CToken token= _Lexer.GetToken(p_Input);
            if (ETokenKind.cmd != token.Kind)
            {
                throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
            }
            return token.GetStringValue();
        }
        /// <summary>
        /// Translate a response from DISTO into a result class depending on the expected response.
        /// </summary>
        /// <param name="p_Input"></param>
        /// <returns></returns>
        public object Translate(string p_Input)
	    {
		    // Clears the position and tokens left by the previous input before lexing this one.
		    _Lexer.Reset();
            CToken token= _Lexer.GetToken(p_Input);

            if (token.Kind == ETokenKind.cmd)
		    {
                // A ':' right after the name tells a reply such as "cmd:..." apart from a command
                // line with parameters.
                if (_Lexer.NextToken.Kind == ETokenKind.sep)
                {
                    //skip ':'
                    _Lexer.GetToken(p_Input);
                    // The second advance moves CurrToken past ':' onto the first payload token,
                    // which Response inspects.
                    _Lexer.GetToken(p_Input);
                    // GetCommandValue gives the ECommand that later selects the result builder.
                    return Response(p_Input, token.GetCommandValue());
                }

                // Moves CurrToken onto the first parameter, or onto trm when the command has none.
                _Lexer.GetToken(p_Input);
                return Command(p_Input, token);
		    }
		    else
		    {
                // A line that does not start with a letter, such as "!" or "12", is neither
                // command nor reply.
                throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
		    }
	    }
        #endregion

        #region Private methods
        /// <summary>
        /// Chooses the factory overload by the kind of the first parameter. An integer followed by
        /// ':' starts id:value pairs, as in "xyz 1:2.5:3:4" giving {1: 2.5, 3: 4}; an integer or
        /// command name otherwise starts a plain list, as in "xyz 1 2 a" giving three tokens. An
        /// ok, error, separator or real as the first parameter throws.
        /// </summary>
        object Command(string p_Input, CToken p_CmdToken)
        {
            CCmd cmd;
            CToken token= _Lexer.CurrToken;
            switch (token.Kind)
            {
                case ETokenKind.trm:
                    cmd = _CommandFactory.Create(p_CmdToken.GetStringValue());
                    break;

                case ETokenKind.str:
                    // The string token took the rest of the line, so it is the only parameter.
                    cmd = _CommandFactory.Create(p_CmdToken.GetStringValue(), token.GetStringValue());
                    break;

                case ETokenKind.integer:

                    // The lookahead decides the format before anything is consumed, so both
                    // branches start on the same integer token.
                    if (_Lexer.NextToken.Kind == ETokenKind.sep)
                    {
                        //data params
                        Dictionary<EDataIdentifier, CToken> dataParams = GetDataParams(p_Input);
                        cmd = _CommandFactory.Create(p_CmdToken.GetStringValue(), dataParams);
                    }
                    else
                    {
                        //value params
                        List<CToken> valueParams = GetValueParams(p_Input);
                        cmd = _CommandFactory.Create(p_CmdToken.GetStringValue(), valueParams);
                    }
                    break;

                case ETokenKind.cmd:
                    List<CToken> values = GetValueParams(p_Input);
                    cmd = _CommandFactory.Create(p_CmdToken.GetStringValue(), values);
                    break;

                default:
                    throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
            }
            return cmd;
        }

        /// <summary>
        /// Expects CurrToken on the first payload token and wraps it, or the data built from it,
        /// into a Response for the given command.
        /// </summary>
        object Response(string p_Input, ECommand p_Command)
        {
            object result = null;
            CToken token = _Lexer.CurrToken;
            if (token.Kind == ETokenKind.ok)
            {
                // Boxed, so the success constructor is chosen and not the one taking an error code.
                result = new Response(p_Command, (object)token.GetCharValue());
            }
            else if (token.Kind == ETokenKind.error)
            {
                // An error reply carries no result; "@E0" would give ErrorCode 0, for which
                // IsError is false.
                result = new Response(p_Command, token.GetErrorValue());
            }
            else if (token.Kind == ETokenKind.str)
            {
                result = new Response(p_Command, token.GetStringValue());
            }
            else if (token.Kind == ETokenKind.integer)
            {
                // The leading integer is the first data identifier; the lexer is then advanced so
                // Data starts on the ':' that must follow it.
                EDataIdentifier id = (EDataIdentifier)token.GetIntValue();
                IResultBuilder builder = CreateResultBuilder(p_Command);
                _Lexer.GetToken(p_Input);
                Data(p_Input, id, builder);
                result = new Response(p_Command, builder.GetResult());
            }
            else
            {
                throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
            }
            return result;
        }

        /// <summary>
        /// Reads one ": value" and then either the next identifier or the end, recursing once per
        /// pair. For the payload "1:20.5:2:21", Response takes id 1, Data consumes ":20.5" and
        /// consolidates (1, 20.5), sees integer 2, advances to ':' and recurses to consolidate (2,
        /// 21), then finds trm and returns. A missing ':', a value that is not an integer, real or
        /// string, or any token other than an identifier or trm after a value throws.
        /// </summary>
        void Data(string p_Input, EDataIdentifier p_Id, IResultBuilder p_Builder)
        {
            if (_Lexer.CurrToken.Kind == ETokenKind.sep)
            {
                _Lexer.GetToken(p_Input);
                if (_Lexer.CurrToken.Kind == ETokenKind.integer ||
                _Lexer.CurrToken.Kind == ETokenKind.real || _Lexer.CurrToken.Kind == ETokenKind.str)
                {
                    CToken token = _Lexer.CurrToken;
                    p_Builder.Consolidate(p_Id, token);
                    _Lexer.GetToken(p_Input);
                    // An integer right after a value is taken as the next identifier; a string
                    // value always ends the line, so after it only trm can follow.
                    if (_Lexer.CurrToken.Kind == ETokenKind.integer)
                    {
                        EDataIdentifier newId = (EDataIdentifier)_Lexer.CurrToken.GetIntValue();
                        _Lexer.GetToken(p_Input);
                        Data(p_Input, newId, p_Builder);
                    }
                    else
                    {
                        if (_Lexer.CurrToken.Kind != ETokenKind.trm)
                        {
                            throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
                        }
                    }
                }
                else
                {
                    throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
                }
            }
            else
            {
                throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
            }
        }

        /// <summary>
        /// Gives a fresh builder for each reply; MeasurePolar and MeasurePolarSpeed share the point
        /// builder, and the four identifier-value queries share the generic one. A command not
        /// listed throws with its name and position 0.
        /// </summary>
        IResultBuilder CreateResultBuilder(ECommand p_Command)
        {
            IResultBuilder builder;

            switch (p_Command)
            {
                case ECommand.MeasureIncline:
                    builder = new CInclineBuilder(false);
                    break;
                case ECommand.MeasureAngle:
                    builder = new CDirectionBuilder();
                    break;
                case ECommand.MeasurePolar:
                    builder = new CSensorPointBuilder();
                    break;
                case ECommand.MeasurePolarSpeed:
                    builder = new CSensorPointBuilder();
                    break;
                case ECommand.ImageSnap:
                    builder = new CImageBuilder();
                    break;
                case ECommand.Pin:
                case ECommand.Puk:
                case ECommand.GetFace:
                case ECommand.GetValue:
                    builder = new CGenericBuilder();
                    break;
                case ECommand.GetMotorStatus:
                    builder = new CMotorStatusBuilder();
                    break;
                case ECommand.GetTemperature:
                    builder = new CSensorTemperaturesBuilder();
                    break;
                case ECommand.GetBattery:
                    builder = new CBatteryStateBuilder();
                    break;
                default:
                    throw new ExceptionCommandInterface(Enum.GetName(typeof(ECommand), p_Command), 0);
            }

            return builder;

        }

        /// <summary>
        /// 0:33.33:1:-0.42:3
        /// </summary>
        /// <param name="p_Input"></param>
        /// <returns></returns>
        Dictionary<EDataIdentifier, CToken> GetDataParams(string p_Input)
        {
            // Entered with CurrToken on the first identifier; each round reads identifier, ':' and
            // value, then advances, and the loop ends when trm follows a value.
            Dictionary<EDataIdentifier, CToken> dataParams = new Dictionary<EDataIdentifier, CToken>();

            while (_Lexer.CurrToken.Kind != ETokenKind.trm)
            {
                EDataIdentifier id = (EDataIdentifier)_Lexer.CurrToken.GetIntValue();
                _Lexer.GetToken(p_Input);
                if (_Lexer.CurrToken.Kind != ETokenKind.sep)
                {
                    throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
                }
                _Lexer.GetToken(p_Input);
                CToken paramValue = _Lexer.CurrToken;
                if (paramValue.Kind == ETokenKind.integer ||
                    paramValue.Kind == ETokenKind.real || paramValue.Kind == ETokenKind.str)
                {
                    // Add throws ArgumentException when one identifier occurs twice in the same
                    // line.
                    dataParams.Add(id, paramValue);
                }
                else
                {
                    throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
                }
                _Lexer.GetToken(p_Input);
            }

            return dataParams;
        }

        /// <summary>
        /// Collects integer and command-name tokens in order; the first token of another kind must
        /// be trm, so a real, a string or a ':' in the list throws.
        /// </summary>
        List<CToken> GetValueParams(string p_Input)
        {
            List<CToken> valueParams = new List<CToken>();
            while (_Lexer.CurrToken.Kind == ETokenKind.integer || _Lexer.CurrToken.Kind == ETokenKind.cmd)
            {
                valueParams.Add(_Lexer.CurrToken);
                _Lexer.GetToken(p_Input);
            }
            if (_Lexer.CurrToken.Kind != ETokenKind.trm)
            {
                throw new ExceptionCommandInterface(p_Input, _Lexer.Index);
            }

            return valueParams;
        }
        #endregion
    }

    /// <summary>
    /// Response is this library's representation of the 'accepted' message 
    /// that Alrinor DISTO can send by serial interface 
    /// as the answer for ALRINOR command or query.
    /// </summary>
    public class Response
    {
        #region Attributes
        private Object _Result;
        private Int32 _ErrorCode;
        private readonly ECommand _Command;
        #endregion attributes

        #region Properties
        public Boolean IsError
        {
            // Derived from ErrorCode alone, so setting ErrorCode later also changes IsError.
            get { return _ErrorCode != 0; }
        }

        public Object Result
        {
            get { return _Result; }
            set { _Result = value; }
        }

        public Int32 ErrorCode
        {
            get { return _ErrorCode; }
            set { _ErrorCode = value; }
        }

        internal ECommand Command
        {
            get { return _Command; }
        }
        #endregion Properties



        #region Constructor(s)
        /// <summary>
        /// Error form: Result stays null and the given code is kept.
        /// </summary>
        internal Response(ECommand p_Command, int p_ErrorCode)
            : this(p_Command, null, p_ErrorCode)
        {
        }

        /// <summary>
        /// Success form with ErrorCode 0; a plain int argument binds the other overload instead.
        /// </summary>
        internal Response(ECommand p_Command, Object p_Result)
            : this(p_Command, p_Result, 0)
        {
        }

        /// <summary>
        /// Both internal constructors end here; _Command is readonly, so a Response always keeps
        /// the command it was built for.
        /// </summary>
        private Response(ECommand p_Command, Object p_Result, Int32 p_ErrorCode)
        {
            _Result = p_Result;
            _ErrorCode = p_ErrorCode;
            _Command = p_Command;
        }
        #endregion constructors

    }

    /// <summary>
    /// Builds a SnapshotImage from the crosshair coordinates and the base64 image data of an image
    /// reply.
    /// </summary>
    internal class CImageBuilder : IResultBuilder
    {
        #region attributes
        Alrinor.Disto.Api.GeoMath.Point _Crosshair;
        byte[] _JpgData;
        #endregion

        #region Constructors
        public CImageBuilder()
        {
            // -1,-1 stays as the crosshair when the reply has no XCh or YCh pair.
            _Crosshair = new Alrinor.Disto.Api.GeoMath.Point(-1,-1);
        }
        #endregion

        #region IResultBuilder Members

        public object GetResult()
        {
            // Only the image data is cleared, so a second GetResult gives the same crosshair with
            // null data.
            byte[] jpgData = _JpgData;
            _JpgData = null;
            return new SnapshotImage(jpgData, _Crosshair);
        }

        /// <summary>
        /// Consolidation method for the builder.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch(p_Id)
            {
                case EDataIdentifier.XCh:
                    _Crosshair.X = p_Token.GetIntValue();
                    break;

                case EDataIdentifier.YCh:
                    _Crosshair.Y = p_Token.GetIntValue();
                    break;

                case EDataIdentifier.ImgLow:
                case EDataIdentifier.ImgNorm:
                case EDataIdentifier.ImgHigh:
                case EDataIdentifier.ImgMega:
                case EDataIdentifier.ImgSvga:
                case EDataIdentifier.ImgUxga:
                    // All six image identifiers fill the same field, so with several pairs the
                    // last wins; Convert.FromBase64String throws FormatException on text that is
                    // not valid base64.
                    _JpgData = System.Convert.FromBase64String(p_Token.GetStringValue());
                    break;

                default:
                    throw new ExceptionCommandInterface(Enum.GetName(typeof(EDataIdentifier), p_Id), 0);
            }
        }
        #endregion
    }

    /// <summary>
    /// Fills one SensorPoint from the angle, distance, inclination and state pairs of a polar
    /// measurement reply.
    /// </summary>
    internal class CSensorPointBuilder : IResultBuilder
    {
        #region attributes
        Alrinor.Disto.Api.GeoMath.SensorPoint _SensorPoint;
        #endregion

        #region Constructors
        public CSensorPointBuilder()
        {
            _SensorPoint = new Alrinor.Disto.Api.GeoMath.SensorPoint();
        }
        #endregion
        #region IResultBuilder Members

        public object GetResult()
        {
            Alrinor.Disto.Api.GeoMath.SensorPoint point = _SensorPoint;
            // Nulling the field makes the builder single-use: a Consolidate after GetResult
            // dereferences null.
            _SensorPoint = null;
            return point;
        }

        /// <summary>
        /// Consolidation method for the builder.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch (p_Id)
            {
                case EDataIdentifier.Hz:
                    _SensorPoint.Hz = GetValue(p_Token);
                    break;

                case EDataIdentifier.V:
                    _SensorPoint.V = GetValue(p_Token);
                    break;

                case EDataIdentifier.Dist:
                    _SensorPoint.Dist = GetValue(p_Token);
                    break;

                case EDataIdentifier.NiHz:
                    _SensorPoint.NiHz = GetValue(p_Token);
                    break;

                case EDataIdentifier.NiV:
                    _SensorPoint.NiV = GetValue(p_Token);
                    break;

                case EDataIdentifier.IState:
                    // The integer is cast to InclinationPlaneState without a range check.
                    _SensorPoint.CompensatorState = (Alrinor.Disto.Api.GeoMath.InclinationPlaneState)p_Token.GetIntValue();
                    break;

                default:
                        throw new ExceptionCommandInterface(Enum.GetName(typeof(EDataIdentifier), p_Id), 0);
            }
        }

        /// <summary>
        /// Integers are widened to double, so "12" and "12.0" store the same value; a string token
        /// throws with its kind name.
        /// </summary>
        double GetValue(CToken p_Token)
        {
            double value;
            if (p_Token.Kind == ETokenKind.real)
            {
                value = p_Token.GetDoubleValue();
            }
            else if (p_Token.Kind == ETokenKind.integer)
            {
                value = p_Token.GetIntValue();
            }
            else
            {
                throw new ExceptionCommandInterface(Enum.GetName(typeof(ETokenKind), p_Token.Kind), 0);
            }
            return value;
        }
        #endregion
    }

    /// <summary>
    /// Fills one SensorIncline from the inclination pairs of an incline reply; like the other
    /// builders it is single-use once GetResult has run.
    /// </summary>
    internal class CInclineBuilder : IResultBuilder
    {
        #region attributes
        Alrinor.Disto.Api.GeoMath.SensorIncline _Incline;
        #endregion

        #region Constructors
        public CInclineBuilder(bool p_RawValues)
        {
            _Incline = new Alrinor.Disto.Api.GeoMath.SensorIncline(p_RawValues);
        }
        #endregion

        #region IResultBuilder Members

        public object GetResult()
        {
            Alrinor.Disto.Api.GeoMath.SensorIncline incline = _Incline;
            _Incline = null;
            return incline;
        }

        /// <summary>
        /// Consolidation method for the builder.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch (p_Id)
            {
                case EDataIdentifier.IHz:
                    _Incline.IHz = GetValue(p_Token);
                    break;

                case EDataIdentifier.ILen:
                case EDataIdentifier.ILRaw:
                    // Raw and normal identifiers share one field, so if a reply carries both, the
                    // later pair wins.
                    _Incline.ILen = GetValue(p_Token);
                    break;

                case EDataIdentifier.ICross:
                case EDataIdentifier.ICRaw:
                    _Incline.ICross = GetValue(p_Token);
                    break;

                case EDataIdentifier.IState:
                    _Incline.CompensatorState = p_Token.GetIntValue();
                    break;

                default:
                    throw new ExceptionCommandInterface(Enum.GetName(typeof(EDataIdentifier), p_Id), 0);
            }
        }

        double GetValue(CToken p_Token)
        {
            double value;
            if (p_Token.Kind == ETokenKind.real)
            {
                value = p_Token.GetDoubleValue();
            }
            else if (p_Token.Kind == ETokenKind.integer)
            {
                value = p_Token.GetIntValue();
            }
            else
            {
                throw new ExceptionCommandInterface(Enum.GetName(typeof(ETokenKind), p_Token.Kind), 0);
            }
            return value;
        }
        #endregion
    }

    /// <summary>
    /// Fills one SensorDirection from the angle, inclination and state pairs of an angle reply.
    /// </summary>
    internal class CDirectionBuilder : IResultBuilder
    {
        #region attributes
        Alrinor.Disto.Api.GeoMath.SensorDirection _Direction;
        #endregion

        #region Constructors
        public CDirectionBuilder()
        {
            _Direction = new Alrinor.Disto.Api.GeoMath.SensorDirection();
        }
        #endregion

        #region IResultBuilder Members

        public object GetResult()
        {
            Alrinor.Disto.Api.GeoMath.SensorDirection direction = _Direction;
            _Direction = null;
            return direction;
        }

        /// <summary>
        /// Consolidation method for the builder.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch (p_Id)
            {
                case EDataIdentifier.Hz:
                    _Direction.Hz = GetValue(p_Token);
                    break;

                case EDataIdentifier.V:
                    _Direction.V = GetValue(p_Token);
                    break;

                case EDataIdentifier.NiHz:
                    _Direction.NiHz = GetValue(p_Token);
                    break;

                case EDataIdentifier.NiV:
                    _Direction.NiV = GetValue(p_Token);
                    break;

                case EDataIdentifier.IState:
                    _Direction.CompensatorState = p_Token.GetIntValue();
                    break;

                default:
                    throw new ExceptionCommandInterface(Enum.GetName(typeof(EDataIdentifier), p_Id), 0);
            }
        }

        /// <summary>
        /// Static and internal so the temperature and battery builders reuse the same
        /// integer-or-real conversion.
        /// </summary>
        internal static double GetValue(CToken p_Token)
        {
            double value;
            if (p_Token.Kind == ETokenKind.real)
            {
                value = p_Token.GetDoubleValue();
            }
            else if (p_Token.Kind == ETokenKind.integer)
            {
                value = p_Token.GetIntValue();
            }
            else
            {
                throw new ExceptionCommandInterface(Enum.GetName(typeof(ETokenKind), p_Token.Kind), 0);
            }
            return value;
        }
        #endregion
    }

    /// <summary>
    /// Takes the single pair of a get, pin, puk or gf reply and returns its value by the kind of
    /// the token: an int, a double or a string. The LED bit masks LedSe and LedW are returned as
    /// ushort and the operating hours HTime always as double, because their readers unbox exactly
    /// these types.
    /// </summary>
    internal class CGenericBuilder : IResultBuilder
    {
        #region attributes
        object _Value;
        #endregion

        #region IResultBuilder Members

        public object GetResult()
        {
            object value = _Value;
            _Value = null;
            return value;
        }

        /// <summary>
        /// Consolidation method for the builder. Any identifier is accepted; with several pairs
        /// the last one wins.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch (p_Id)
            {
                case EDataIdentifier.LedSe:
                case EDataIdentifier.LedW:
                    _Value = p_Token.GetUInt16Value();
                    break;

                case EDataIdentifier.HTime:
                    _Value = p_Token.GetDoubleValue();
                    break;

                default:
                    // Any other identifier keeps the token as int, double or string by its kind; a
                    // separator, ok or error token throws.
                    _Value = GetValue(p_Token);
                    break;
            }
        }

        object GetValue(CToken p_Token)
        {
            object value;
            if (p_Token.Kind == ETokenKind.real)
            {
                value = p_Token.GetDoubleValue();
            }
            else if (p_Token.Kind == ETokenKind.integer)
            {
                value = p_Token.GetIntValue();
            }
            else if (p_Token.Kind == ETokenKind.str)
            {
                value = p_Token.GetStringValue();
            }
            else
            {
                throw new ExceptionCommandInterface(Enum.GetName(typeof(ETokenKind), p_Token.Kind), 0);
            }
            return value;
        }
        #endregion
    }

    /// <summary>
    /// Collects the motor status pairs of a gms reply, one per axis, keyed by the axis.
    /// </summary>
    internal class CMotorStatusBuilder : IResultBuilder
    {
        #region attributes
        Dictionary<PositioningAxis, int> _MotorStatus;
        #endregion

        #region Constructors
        public CMotorStatusBuilder()
        {
            _MotorStatus = new Dictionary<PositioningAxis, int>();
        }
        #endregion

        #region IResultBuilder Members

        public object GetResult()
        {
            Dictionary<PositioningAxis, int> motorStatus = _MotorStatus;
            _MotorStatus = null;
            return motorStatus;
        }

        /// <summary>
        /// Consolidation method for the builder.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch (p_Id)
            {
                case EDataIdentifier.HzMotStat:
                    // The indexer overwrites, so a repeated axis keeps its last status instead of
                    // throwing as Add does in GetDataParams.
                    _MotorStatus[PositioningAxis.Horizontal] = p_Token.GetIntValue();
                    break;

                case EDataIdentifier.VMotStat:
                    _MotorStatus[PositioningAxis.Vertical] = p_Token.GetIntValue();
                    break;

                default:
                    // Only the two motor status identifiers belong to this reply.
                    throw new ExceptionCommandInterface(Enum.GetName(typeof(EDataIdentifier), p_Id), 0);
            }
        }
        #endregion
    }

    /// <summary>
    /// Collects the three temperature pairs of a gt reply into one SensorTemperatures. A pair that
    /// is missing leaves its temperature NaN.
    /// </summary>
    internal class CSensorTemperaturesBuilder : IResultBuilder
    {
        #region attributes
        SensorTemperatures _Temperatures;
        #endregion

        #region Constructors
        public CSensorTemperaturesBuilder()
        {
            _Temperatures = new SensorTemperatures();
        }
        #endregion

        #region IResultBuilder Members

        public object GetResult()
        {
            SensorTemperatures temperatures = _Temperatures;
            _Temperatures = null;
            return temperatures;
        }

        /// <summary>
        /// Consolidation method for the builder.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch (p_Id)
            {
                case EDataIdentifier.HzTemp:
                    // Each temperature accepts an integer or a real through the shared conversion.
                    _Temperatures.HzSensor = CDirectionBuilder.GetValue(p_Token);
                    break;

                case EDataIdentifier.VTemp:
                    _Temperatures.VSensor = CDirectionBuilder.GetValue(p_Token);
                    break;

                case EDataIdentifier.EdmTemp:
                    _Temperatures.EdmSensor = CDirectionBuilder.GetValue(p_Token);
                    break;

                default:
                    throw new ExceptionCommandInterface(Enum.GetName(typeof(EDataIdentifier), p_Id), 0);
            }
        }
        #endregion
    }

    /// <summary>
    /// Collects the voltage and charging level pairs of a gb reply into one SensorBatteryState.
    /// </summary>
    internal class CBatteryStateBuilder : IResultBuilder
    {
        #region attributes
        SensorBatteryState _BatteryState;
        #endregion

        #region Constructors
        public CBatteryStateBuilder()
        {
            _BatteryState = new SensorBatteryState();
        }
        #endregion

        #region IResultBuilder Members

        public object GetResult()
        {
            SensorBatteryState batteryState = _BatteryState;
            _BatteryState = null;
            return batteryState;
        }

        /// <summary>
        /// Consolidation method for the builder.
        /// </summary>
        /// <param name="p_Id"></param>
        /// <param name="p_Token"></param>
        public void Consolidate(EDataIdentifier p_Id, CToken p_Token)
        {
            switch (p_Id)
            {
                case EDataIdentifier.BatV:
                    _BatteryState.Voltage = CDirectionBuilder.GetValue(p_Token);
                    break;

                case EDataIdentifier.BatS:
                    // The charging level must come as an integer via GetIntValue, while the
                    // voltage accepts an integer or a real.
                    _BatteryState.ChargingLevel = p_Token.GetIntValue();
                    break;

                default:
                    throw new ExceptionCommandInterface(Enum.GetName(typeof(EDataIdentifier), p_Id), 0);
            }
        }
        #endregion
    }


}
