/*
 * Answers parsed device commands by building each protocol reply string from literals, a few
 * SystemSettings values and seeded random numbers, then wrapping it in a Message whose queue name
 * is the empty string. Execute switches on the command kind, and every reply follows a '<prefix>:
 * ' layout. After the prefix comes either a lone '!' or space-separated 'id:value' pairs, where
 * the id is the decimal value of an EDataIdentifier member. Pin and Puk requests go to
 * GetPinResponse and GetPukResponse, which build their own replies the same way. Several cases
 * read ValueParams[0] directly, so those commands need at least one value parameter. The measure
 * cases and the absolute and relative position cases block the calling thread for 500 ms before
 * answering.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.Configuration;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.CommandInterface
{
    /// <summary>
    /// Command whose Execute answers each supported ECommand with a reply assembled in this class.
    /// It has no fields of its own, so all input comes from the base members Command, CommandStr,
    /// ValueParams and DataParams.
    /// </summary>
    class CCmdTest : CCmd
    {
        /// <summary>
        /// Passes a new empty token list to the base, for commands such as Ping that Execute
        /// answers without reading parameters.
        /// </summary>
        public CCmdTest(string p_CommandStr, ECommand p_Command)
            : base(p_CommandStr, p_Command, new List<CToken>())
        {

        }

        /// <summary>
        /// Forwards the tokens to the base class unchanged, for commands whose arguments arrive as
        /// an ordered list.
        /// </summary>
        public CCmdTest(string p_CommandStr, ECommand p_Command, List<CToken> p_Params)
            : base(p_CommandStr, p_Command, p_Params)
        {

        }

        /// <summary>
        /// Variant taking one raw string argument, passed straight to the matching base
        /// constructor.
        /// </summary>
        public CCmdTest(string p_CommandStr, ECommand p_Command, string p_StringParam)
            : base(p_CommandStr, p_Command, p_StringParam)
        {

        }

        /// <summary>
        /// Special overload for use with the Disto command "set"
        /// </summary>
        public CCmdTest(string p_CommandStr, ECommand p_Command, Dictionary<EDataIdentifier, CToken> p_Params)
            : base(p_CommandStr, p_Command, p_Params)
        {

        }

        /// <summary>
        /// Picks the reply from this.Command, and every branch assigns response exactly once.
        /// Nothing is kept between calls, so each call builds a new Message and, for GetValue, a
        /// new random generator.
        /// </summary>
        public override Message Execute(StateMachineContext p_Context)
        {
            Message response;

            // Empty queue name handed to every Message built here. It also reaches GetPinResponse
            // and GetPukResponse through their p_Sender argument.
            string responseQueue = String.Empty;

            // Switches on the base class's Command value, not on CommandStr; only GetMotorStatus
            // uses the command text itself.
            switch (this.Command)
            {
                case ECommand.Ping:
                    {
                        // Ping reads no parameters and answers 'a: !'.
                        response = new Message("a: !", responseQueue);
                    }
                    break;

                case ECommand.Pin:
                    {
                        // The first token's character is narrowed to a byte and read as an
                        // EPinAction, so the action is chosen by the character's code; a character
                        // above 255 keeps only its low eight bits.
                        EPinAction action = (EPinAction)(byte)ValueParams[0].GetCharValue();
                        // Gives -1 when there is no second token. With two or more tokens the
                        // second is read as an int, and any further tokens are ignored.
                        int pincode = ValueParams.Count > 1 ? ValueParams[1].GetIntValue() : -1;
                        // Hands off to GetPinResponse, which builds the whole reply including the
                        // 'pin: ' prefix.
                        response = this.GetPinResponse(responseQueue, action, pincode);
                    }
                    break;

                case ECommand.Puk:
                    {
                        // Puk is decoded the same way as Pin: the action comes from the first
                        // token's character code, mapped onto EPukAction.
                        EPukAction action = (EPukAction)(byte)ValueParams[0].GetCharValue();
                        // As with Pin, -1 is used when only the action token is given.
                        int puk = ValueParams.Count > 1 ? ValueParams[1].GetIntValue() : -1;
                        response = this.GetPukResponse(responseQueue, action, puk);
                    }
                    break;

                case ECommand.SaveUserCalibration:
                    {
                        // The mask is read from the first token, so a call with no value parameter
                        // throws here before any reply is built. The answer is 'suc: !' for any
                        // mask.
                        int calibrationDataMask = ValueParams[0].GetIntValue();
                        response = new Message("suc: !", responseQueue);
                    }
                    break;

                case ECommand.ResetUserCalibration:
                    {
                        // Same shape as SaveUserCalibration, answering 'ruc: !' for any mask.
                        int calibrationDataMask = ValueParams[0].GetIntValue();
                        response = new Message("ruc: !", responseQueue);
                    }
                    break;

                case ECommand.GetValue:
                    {
                        // The first token holds the numeric id. It is cast without a range check,
                        // so an int matching no EDataIdentifier member lands in the default branch
                        // below.
                        EDataIdentifier id = (EDataIdentifier)ValueParams[0].GetIntValue();
                        StringBuilder strGetResponse = new StringBuilder("get: ");
                        // New generator per call, seeded with the low 32 bits of the current UTC
                        // tick count. Two GetValue calls within the same tick get the same
                        // sequence and therefore the same random values.
                        Random randNumGen = new Random((int)DateTime.UtcNow.Ticks);
                        // Every branch except default writes the id as decimal digits, a colon and
                        // then a value, so a reply reads like 'get: <id>:<value>'.
                        switch (id)
                        {
                            case EDataIdentifier.IpAddr:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    // String-type values such as this address, the Text ids and
                                    // the name and version ids are preceded by '#'. Numeric values
                                    // such as the ports follow a bare colon.
                                    strGetResponse.Append(":#");
                                    // The value is read from SystemSettings.IpAddressWlan when the
                                    // reply is built.
                                    strGetResponse.Append(SystemSettings.IpAddressWlan);
                                }
                                break;

                            case EDataIdentifier.TcpCmdPort:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Ports come from SystemSettings and are written with
                                    // StringBuilder.Append's default formatting for their type.
                                    strGetResponse.Append(SystemSettings.TcpCmdPort);
                                }
                                break;

                            case EDataIdentifier.TcpEvtPort:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    strGetResponse.Append(SystemSettings.TcpEvtPort);
                                }
                                break;

                            case EDataIdentifier.UdpCmdPort:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    strGetResponse.Append(SystemSettings.UdpCmdPort);
                                }
                                break;

                            case EDataIdentifier.SetIp:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // SetIp always reports 0.
                                    strGetResponse.Append("0");
                                }
                                break;

                            case EDataIdentifier.HTime:
                            case EDataIdentifier.RTime:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // NextDouble lies in [0, 1). Format 'e' gives six decimals and
                                    // a signed three-digit exponent, e.g. 0.5 becomes
                                    // '5.000000e-001', and the decimal separator follows the
                                    // current culture.
                                    strGetResponse.Append(randNumGen.NextDouble().ToString("e"));
                                }
                                break;

                            case EDataIdentifier.Text1:
                            case EDataIdentifier.Text2:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":#");
                                    // The value is the enum member's own name, e.g. 'get:
                                    // <id>:#Text1' for Text1.
                                    strGetResponse.Append(Enum.GetName(typeof(EDataIdentifier), id));
                                }
                                break;

                            // Identity ids get a random non-negative integer without '#', unlike
                            // the name-type ids further down.
                            case EDataIdentifier.SN:
                            case EDataIdentifier.Device:
                            case EDataIdentifier.PcbNr:
                            case EDataIdentifier.Rev:
                            case EDataIdentifier.Equipment:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Next(999999999) yields 0 through 999999998, appended as
                                    // plain decimal digits.
                                    strGetResponse.Append(randNumGen.Next(999999999));
                                }
                                break;

                            case EDataIdentifier.SwName:
                            case EDataIdentifier.SwVers:
                            case EDataIdentifier.PDate:
                            case EDataIdentifier.UblVers:
                            case EDataIdentifier.UbootVers:
                            case EDataIdentifier.KernelVers:
                            case EDataIdentifier.EdmVersion:
                            case EDataIdentifier.WlanCard:
                            case EDataIdentifier.WlanFreq:
                            case EDataIdentifier.WlanEssid:
                            case EDataIdentifier.UblVersion:
                            case EDataIdentifier.UbootVersion:
                            case EDataIdentifier.KernelVersion:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Appended separately, but the result has the same '#' plus
                                    // member name layout as Text1 and Text2.
                                    strGetResponse.Append("#");
                                    strGetResponse.Append(Enum.GetName(typeof(EDataIdentifier), id));
                                }
                                break;

                            case EDataIdentifier.LedSe:
                            case EDataIdentifier.LedW:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Both LED ids always report 0.
                                    strGetResponse.Append("0");
                                }
                                break;

                            // These ids get a random double in 'e' format, like HTime and RTime
                            // above.
                            case EDataIdentifier.VIndTk:
                            case EDataIdentifier.CollTk:
                            case EDataIdentifier.RefT:
                            case EDataIdentifier.VInd:
                            case EDataIdentifier.VRange:
                            case EDataIdentifier.Coll20:
                            case EDataIdentifier.TiltAxis:
                            case EDataIdentifier.HzOffset:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    strGetResponse.Append(randNumGen.NextDouble().ToString("e"));
                                }
                                break;

                            case EDataIdentifier.WlanChn:
                            case EDataIdentifier.WlanChannel:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Next(10) yields 0 to 9, so the reported channel runs from 1
                                    // to 10.
                                    int val = randNumGen.Next(10) + 1;
                                    strGetResponse.Append(val.ToString());
                                }
                                break;

                            case EDataIdentifier.UsbKpIdle:
                            case EDataIdentifier.WlanKpIdle:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Next(7195) yields 0 to 7194, and adding 5 gives a range of 5
                                    // to 7199.
                                    int val = randNumGen.Next(7195) + 5;
                                    strGetResponse.Append(val.ToString());
                                }
                                break;

                            case EDataIdentifier.UsbKpInt:
                            case EDataIdentifier.WlanKpInt:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Next(99) yields 0 to 98, and adding 1 gives 1 to 99.
                                    int val = randNumGen.Next(99) + 1;
                                    strGetResponse.Append(val.ToString());
                                }
                                break;

                            case EDataIdentifier.UsbKpCnt:
                            case EDataIdentifier.WlanKpCnt:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Next(9) yields 0 to 8, and adding 1 gives 1 to 9.
                                    int val = randNumGen.Next(9) + 1;
                                    strGetResponse.Append(val.ToString());
                                }
                                break;

                            case EDataIdentifier.UsbKpAct:
                            case EDataIdentifier.WlanKpAct:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Next(2) yields only 0 or 1.
                                    int val = randNumGen.Next(2);
                                    strGetResponse.Append(val.ToString());
                                }
                                break;

                            case EDataIdentifier.HzMotRc:
                            case EDataIdentifier.VMotRc:
                            case EDataIdentifier.PpmA:
                            case EDataIdentifier.PpmU:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Same 0 to 999999998 range as the identity group.
                                    strGetResponse.Append(randNumGen.Next(999999999));
                                }
                                break;

                            case EDataIdentifier.AOffset:
                            case EDataIdentifier.DOffset:
                            case EDataIdentifier.AddConst:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    strGetResponse.Append(randNumGen.NextDouble().ToString("e"));
                                }
                                break;

                            case EDataIdentifier.SwIncl:
                            case EDataIdentifier.SwTemp:
                            case EDataIdentifier.SwColl:
                            case EDataIdentifier.SwTiltAxis:
                            case EDataIdentifier.SwOffset:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Next(2) is appended directly, so each of these ids reads 0
                                    // or 1.
                                    strGetResponse.Append(randNumGen.Next(2));
                                }
                                break;

                            case EDataIdentifier.UsrVInd:
                            case EDataIdentifier.UsrColl:
                            case EDataIdentifier.UsrTiltAxis:
                            case EDataIdentifier.TiltLTempSlope:
                            case EDataIdentifier.TiltQTempSlope:
                            // TiltRefTemp is answered here, but SetValue has no case for it, so
                            // setting it reaches that switch's default.
                            case EDataIdentifier.TiltRefTemp:
                            case EDataIdentifier.TiltXBigZero:
                            case EDataIdentifier.TiltYBigZero:
                            case EDataIdentifier.TiltBubExposure:
                            case EDataIdentifier.TiltPlaneThresh:
                            case EDataIdentifier.TiltTNormal:
                            case EDataIdentifier.TiltTFast:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    strGetResponse.Append(randNumGen.NextDouble().ToString("e"));
                                }
                                break;

                            case EDataIdentifier.TiltTempCompEnabled:
                            case EDataIdentifier.TiltSensitivityMode:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // 0 or 1, as for the Sw ids.
                                    strGetResponse.Append(randNumGen.Next(2));
                                }
                                break;

                            case EDataIdentifier.CamGain:
                            case EDataIdentifier.CamExp:
                            case EDataIdentifier.CamRelR:
                            case EDataIdentifier.CamRelG1:
                            case EDataIdentifier.CamRelG2:
                            case EDataIdentifier.CamRelB:                                     
                            case EDataIdentifier.CamLasXTk:
                            case EDataIdentifier.CamLasYTk:
                            case EDataIdentifier.CamRefTemp:
                            case EDataIdentifier.CamLasX:
                            case EDataIdentifier.CamLasY:
                            case EDataIdentifier.UsrCamLasX:
                            case EDataIdentifier.UsrCamLasY:
                            case EDataIdentifier.LevExp:
                            case EDataIdentifier.LevLibX:
                            case EDataIdentifier.LevLibY:
                            case EDataIdentifier.LevRoi:
                                {
                                    strGetResponse.Append(ValueParams[0].GetIntValue().ToString());
                                    strGetResponse.Append(":");
                                    // Camera and Lev ids get a random double in 'e' format, like
                                    // the calibration groups.
                                    strGetResponse.Append(randNumGen.NextDouble().ToString("e"));
                                }
                                break;

                            default:
                                {
                                    // Unknown ids get the error token right after 'get: ', with no
                                    // '<id>:' in front, e.g. 'get: @E0996'.
                                    strGetResponse.Append("@E0996");
                                }
                                break;
                        }
                        // One Message for the whole GetValue switch, built after the chosen branch
                        // has filled the builder.
                        response = new Message(strGetResponse.ToString(), responseQueue);
                    }
                    break;

                case ECommand.SetValue:
                    {
                        // Each dictionary entry is handled on its own, keyed by id. A dictionary
                        // cannot hold the same id twice, so each id is seen at most once per
                        // command, and an empty dictionary skips the loop.
                        foreach (KeyValuePair<EDataIdentifier, CToken> entry in DataParams)
                        {
                            EDataIdentifier id = entry.Key;

                            // Each case reads the value through the getter matching the id's kind:
                            // int for numbers, flags and counts, string for texts and PDate,
                            // double for calibration, tilt and camera values.
                            switch (id)
                            {
                                case EDataIdentifier.SetIp:
                                    {
                                        int paramValue = entry.Value.GetIntValue();
                                    }
                                    break;

                                case EDataIdentifier.HTime:
                                case EDataIdentifier.RTime:
                                    {
                                    }
                                    break;

                                // Text1 and Text2 are read as strings, the counterpart of the
                                // '#'-prefixed name that GetValue returns for them.
                                case EDataIdentifier.Text1:
                                case EDataIdentifier.Text2:
                                    {
                                        string paramValue = entry.Value.GetStringValue();
                                    }
                                    break;

                                // The identity ids are read as ints, matching the integer values
                                // GetValue produces for them.
                                case EDataIdentifier.SN:
                                case EDataIdentifier.Device:
                                case EDataIdentifier.PcbNr:
                                case EDataIdentifier.Rev:
                                case EDataIdentifier.Equipment:
                                    {
                                        int paramValue = entry.Value.GetIntValue();
                                    }
                                    break;

                                case EDataIdentifier.SwName:
                                case EDataIdentifier.SwVers:
                                    {
                                    }
                                    break;

                                case EDataIdentifier.PDate:
                                    {
                                        string paramValue = entry.Value.GetStringValue();
                                    }
                                    break;

                                // MotWhile has a case here although GetValue has none, so reading
                                // it back gives the '@E0996' reply.
                                case EDataIdentifier.MotWhile:
                                    {
                                        int paramValue = entry.Value.GetIntValue();
                                    }
                                    break;

                                case EDataIdentifier.LedSe:
                                case EDataIdentifier.LedW:
                                case EDataIdentifier.UblVers:
                                case EDataIdentifier.UbootVers:
                                case EDataIdentifier.KernelVers:
                                case EDataIdentifier.EdmVersion:
                                case EDataIdentifier.WlanCard:
                                case EDataIdentifier.WlanFreq:
                                case EDataIdentifier.WlanEssid:
                                case EDataIdentifier.UblVersion:
                                case EDataIdentifier.UbootVersion:
                                case EDataIdentifier.KernelVersion:
                                    {
                                    }
                                    break;

                                // Channel, Usb and Wlan Kp ids and the Ppm ids are read as ints,
                                // like the integer replies GetValue produces for them.
                                case EDataIdentifier.WlanChn:
                                case EDataIdentifier.WlanChannel:
                                case EDataIdentifier.UsbKpIdle:
                                case EDataIdentifier.UsbKpInt:
                                case EDataIdentifier.UsbKpCnt:
                                case EDataIdentifier.UsbKpAct:
                                case EDataIdentifier.WlanKpIdle:
                                case EDataIdentifier.WlanKpInt:
                                case EDataIdentifier.WlanKpCnt:
                                case EDataIdentifier.WlanKpAct:
                                case EDataIdentifier.PpmA:
                                case EDataIdentifier.PpmU:
                                    {
                                        int intValue = entry.Value.GetIntValue();
                                    }
                                    break;

                                // Read as doubles, matching the 'e'-format doubles GetValue
                                // returns for these ids.
                                case EDataIdentifier.VIndTk:
                                case EDataIdentifier.CollTk:
                                case EDataIdentifier.RefT:
                                case EDataIdentifier.VInd:
                                case EDataIdentifier.VRange:
                                case EDataIdentifier.Coll20:
                                case EDataIdentifier.TiltAxis:
                                case EDataIdentifier.HzOffset:
                                case EDataIdentifier.AOffset:
                                case EDataIdentifier.DOffset:
                                case EDataIdentifier.AddConst:
                                    {
                                        double doubleValue = entry.Value.GetDoubleValue();
                                    }
                                    break;

                                case EDataIdentifier.SwIncl:
                                case EDataIdentifier.SwTemp:
                                case EDataIdentifier.SwColl:
                                case EDataIdentifier.SwTiltAxis:
                                case EDataIdentifier.SwOffset:
                                    {
                                        int intValue = entry.Value.GetIntValue();
                                    }
                                    break;

                                case EDataIdentifier.UsrVInd:
                                case EDataIdentifier.UsrColl:
                                case EDataIdentifier.UsrTiltAxis:
                                case EDataIdentifier.TiltLTempSlope:
                                case EDataIdentifier.TiltQTempSlope:
                                case EDataIdentifier.TiltXBigZero:
                                case EDataIdentifier.TiltYBigZero:
                                case EDataIdentifier.TiltBubExposure:
                                case EDataIdentifier.TiltPlaneThresh:
                                case EDataIdentifier.TiltTNormal:
                                case EDataIdentifier.TiltTFast:
                                    {
                                        double doubleValue = entry.Value.GetDoubleValue();
                                    }
                                    break;

                                // Read as ints, matching the 0 or 1 that GetValue returns for
                                // these ids.
                                case EDataIdentifier.TiltTempCompEnabled:
                                case EDataIdentifier.TiltSensitivityMode:
                                    {
                                        int intValue = entry.Value.GetIntValue();
                                    }
                                    break;

                                // Camera and Lev ids are read as doubles.
                                case EDataIdentifier.CamGain:
                                case EDataIdentifier.CamExp:
                                case EDataIdentifier.CamRelR:
                                case EDataIdentifier.CamRelG1:
                                case EDataIdentifier.CamRelG2:
                                case EDataIdentifier.CamRelB:
                                case EDataIdentifier.CamLasXTk:
                                case EDataIdentifier.CamLasYTk:
                                case EDataIdentifier.CamRefTemp:
                                case EDataIdentifier.CamLasX:
                                case EDataIdentifier.CamLasY:
                                case EDataIdentifier.UsrCamLasX:
                                case EDataIdentifier.UsrCamLasY:
                                case EDataIdentifier.LevExp:
                                case EDataIdentifier.LevLibX:
                                case EDataIdentifier.LevLibY:
                                case EDataIdentifier.LevRoi:
                                    {
                                        double doubleValue = entry.Value.GetDoubleValue();
                                    }
                                    break;

                                // Ids without a case, such as TiltRefTemp or HzMotRc and VMotRc,
                                // pass through without any getter call.
                                default:
                                    break;
                            }
                        }
                        // The reply is 'set: !' for any set of entries, including an empty one. An
                        // exception from a getter leaves the loop before this reply is built.
                        response = new Message("set: !", responseQueue);
                    }
                    break;

                case ECommand.ImageZoom:
                    {
                        // 'iz: !' is returned whatever the parameters.
                        response = new Message("iz: !", responseQueue);
                    }
                    break;

                case ECommand.ImageBrightness:
                    {
                        response = new Message("ib: !", responseQueue);
                    }
                    break;

                case ECommand.LaserMode:
                    {
                        response = new Message("la: !", responseQueue);
                    }
                    break;

                case ECommand.LevelMode:
                    {
                        // The mode token is read as a string, so a call without parameters throws
                        // before 'lm: !' is built.
                        string mode = ValueParams[0].GetStringValue();
                        response = new Message("lm: !", responseQueue);
                    }
                    break;

                case ECommand.MeasureIncline:
                    {
                        // Fixed incline reply: three id:value pairs
                        // and a status pair. The pairs are separated by single spaces, and the
                        // last value has no trailing space.
                        StringBuilder strMi = new StringBuilder("mi: ");
                        // Ids are written as their integer values, not their names, so renumbering
                        // EDataIdentifier changes the reply text.
                        strMi.Append(((int)EDataIdentifier.NiHz).ToString());
                        strMi.Append(":");
                        strMi.Append("1.00073e-1 ");
                        strMi.Append(((int)EDataIdentifier.NiV).ToString());
                        strMi.Append(":");
                        strMi.Append("2.98701e-2 ");
                        strMi.Append(((int)EDataIdentifier.ICross).ToString());
                        strMi.Append(":");
                        strMi.Append("2.00456e1 ");
                        strMi.Append(((int)EDataIdentifier.IState).ToString());
                        strMi.Append(":");
                        strMi.Append("5");
                        response = new Message(strMi.ToString(), responseQueue);
                    }
                    break;

                case ECommand.MeasureAngle:
                    {
                        // Blocks the executing thread for 500 ms before replying, and any caller
                        // waiting on Execute waits too.
                        System.Threading.Thread.Sleep(500);
                        // Reply is 'ma: ' followed by NiHz, NiV, Hz and V pairs, each with one
                        // trailing space, and finally IState:5 with none.
                        StringBuilder strMea = new StringBuilder("ma: ");
                        strMea.Append(((int)EDataIdentifier.NiHz).ToString());
                        strMea.Append(":");
                        strMea.Append("3.14073e-2 ");
                        strMea.Append(((int)EDataIdentifier.NiV).ToString());
                        strMea.Append(":");
                        strMea.Append("0.98701e0 ");
                        strMea.Append(((int)EDataIdentifier.Hz).ToString());
                        strMea.Append(":");
                        strMea.Append("3.14073e-2 ");
                        strMea.Append(((int)EDataIdentifier.V).ToString());
                        strMea.Append(":");
                        strMea.Append("0.98701e0 ");
                        strMea.Append(((int)EDataIdentifier.IState).ToString());
                        strMea.Append(":");
                        strMea.Append("5");
                        response = new Message(strMea.ToString(), responseQueue);
                    }
                    break;

                case ECommand.MeasurePolar:
                    {
                        // Same 500 ms delay and angle pairs as MeasureAngle, plus a Dist pair
                        // before the status.
                        System.Threading.Thread.Sleep(500);
                        StringBuilder strMp = new StringBuilder("mp: ");
                        strMp.Append(((int)EDataIdentifier.NiHz).ToString());
                        strMp.Append(":");
                        strMp.Append("3.14073e-2 ");
                        strMp.Append(((int)EDataIdentifier.NiV).ToString());
                        strMp.Append(":");
                        strMp.Append("0.98701e0 ");
                        strMp.Append(((int)EDataIdentifier.Hz).ToString());
                        strMp.Append(":");
                        strMp.Append("3.14073e-2 ");
                        strMp.Append(((int)EDataIdentifier.V).ToString());
                        strMp.Append(":");
                        strMp.Append("0.98701e0 ");
                        strMp.Append(((int)EDataIdentifier.Dist).ToString());
                        strMp.Append(":");
                        strMp.Append("2.00456e1 ");
                        strMp.Append(((int)EDataIdentifier.IState).ToString());
                        strMp.Append(":");
                        strMp.Append("5");
                        response = new Message(strMp.ToString(), responseQueue);
                    }
                    break;

                case ECommand.MeasurePolarSpeed:
                    {
                        // Same delay and pairs as MeasurePolar; only the 'mps: ' prefix differs.
                        System.Threading.Thread.Sleep(500);
                        StringBuilder strMps = new StringBuilder("mps: ");
                        strMps.Append(((int)EDataIdentifier.NiHz).ToString());
                        strMps.Append(":");
                        strMps.Append("3.14073e-2 ");
                        strMps.Append(((int)EDataIdentifier.NiV).ToString());
                        strMps.Append(":");
                        strMps.Append("0.98701e0 ");
                        strMps.Append(((int)EDataIdentifier.Hz).ToString());
                        strMps.Append(":");
                        strMps.Append("3.14073e-2 ");
                        strMps.Append(((int)EDataIdentifier.V).ToString());
                        strMps.Append(":");
                        strMps.Append("0.98701e0 ");
                        strMps.Append(((int)EDataIdentifier.Dist).ToString());
                        strMps.Append(":");
                        strMps.Append("2.00456e1 ");
                        strMps.Append(((int)EDataIdentifier.IState).ToString());
                        strMps.Append(":");
                        strMps.Append("5");
                        response = new Message(strMps.ToString(), responseQueue);
                    }
                    break;

                case ECommand.PositionVelocity:
                    {
                        // The four position control commands answer immediately with '<prefix>: !'
                        // and read no parameters.
                        response = new Message("pv: !", responseQueue);
                    }
                    break;

                case ECommand.PositionDirection:
                    {
                        response = new Message("pd: !", responseQueue);
                    }
                    break;

                case ECommand.PositionGo:
                    {
                        response = new Message("pg: !", responseQueue);
                    }
                    break;

                case ECommand.PositionStop:
                    {
                        response = new Message("ps: !", responseQueue);
                    }
                    break;

                case ECommand.GetMotorStatus:
                    {
                        // The prefix is the command text as received, so the reply echoes
                        // CommandStr. The error branch below uses a fixed 'gms' instead.
                        StringBuilder strGms = new StringBuilder(CommandStr);
                        strGms.Append(": ");

                        // The axis is matched by exact, case-sensitive string equality against
                        // 'H', 'V' or 'B'. Any other string, including 'h', takes the error
                        // branch.
                        string axis = ValueParams[0].GetStringValue();
                        if (axis == "H")
                        {
                            strGms.Append(((int)EDataIdentifier.HzMotStat).ToString());
                            strGms.Append(":");
                            // Appending a byte writes its decimal digits, so the status reads '0'.
                            strGms.Append((byte)0);
                            response = new Message(strGms.ToString(), responseQueue);
                        }
                        else if (axis == "V")
                        {
                            strGms.Append(((int)EDataIdentifier.VMotStat).ToString());
                            strGms.Append(":");
                            strGms.Append((byte)0);
                            response = new Message(strGms.ToString(), responseQueue);
                        }
                        else if (axis == "B")
                        {
                            // 'B' reports both axes, e.g. '<CommandStr>: <HzMotStat>:0
                            // <VMotStat>:0', with one space between the pairs.
                            strGms.Append(((int)EDataIdentifier.HzMotStat).ToString());
                            strGms.Append(":");
                            strGms.Append((byte)0);
                            strGms.Append(" ");
                            strGms.Append(((int)EDataIdentifier.VMotStat).ToString());
                            strGms.Append(":");
                            strGms.Append((byte)0);
                            response = new Message(strGms.ToString(), responseQueue);
                        }
                        else
                        {
                            // Error reply for an unknown axis. Unlike the other branches, its
                            // prefix is a literal.
                            response = new Message("gms: @E0998", responseQueue);
                        }
                    }
                    break;

                case ECommand.PositionAbsolute:
                    {
                        // Absolute and relative moves both wait 500 ms on the calling thread, then
                        // answer with '!'.
                        System.Threading.Thread.Sleep(500);
                        response = new Message("pa: !", responseQueue);
                    }
                    break;

                case ECommand.PositionRelative:
                    {
                        System.Threading.Thread.Sleep(500);
                        response = new Message("pr: !", responseQueue);
                    }
                    break;

                case ECommand.GetTemperature:
                    {
                        // Three fixed temperatures for HzTemp, VTemp and EdmTemp, separated by
                        // spaces, with no trailing space after the last one.
                        StringBuilder strGt = new StringBuilder("gt: ");
                        strGt.Append(((int)EDataIdentifier.HzTemp).ToString());
                        strGt.Append(":");
                        strGt.Append("1.9e1 ");
                        strGt.Append(((int)EDataIdentifier.VTemp).ToString());
                        strGt.Append(":");
                        strGt.Append("2.0e1 ");
                        strGt.Append(((int)EDataIdentifier.EdmTemp).ToString());
                        strGt.Append(":");
                        strGt.Append("2.1e1");
                        response = new Message(strGt.ToString(), responseQueue);
                    }
                    break;

                case ECommand.GetBattery:
                    {
                        // Fixed battery reply: the BatV value and the BatS value are both
                        // constants.
                        StringBuilder strGb = new StringBuilder("gb: ");
                        strGb.Append(((int)EDataIdentifier.BatV).ToString());
                        strGb.Append(":");
                        strGb.Append("1.8e1 ");
                        strGb.Append(((int)EDataIdentifier.BatS).ToString());
                        strGb.Append(":");
                        strGb.Append("6");
                        response = new Message(strGb.ToString(), responseQueue);
                    }
                    break;

                default:
                    // Commands without a branch get only the error token, with no '<prefix>: ' in
                    // front.
                    response = new Message("@E0999", responseQueue);
                    break;
            }

            return response;
        }

        /// <summary>
        /// Builds the Pin reply. p_Sender becomes the Message's queue name, and Execute passes its
        /// empty responseQueue here.
        /// </summary>
        private Message GetPinResponse(string p_Sender, EPinAction p_Action, int p_Pin)
        {
            // The prefix is fixed, so replies read 'pin: !' or 'pin: <id>:<value>'.
            StringBuilder strPin = new StringBuilder("pin: ");

            switch (p_Action)
            {
                // Check and Set both answer 'pin: !'.
                case EPinAction.Check:
                case EPinAction.Set:
                    {
                        strPin.Append("!");
                        break;
                    }

                case EPinAction.Status:
                    {
                        // Appending the int writes the id as decimal digits, giving "pin:
                        // <PinState>:0".
                        strPin.Append((int)EDataIdentifier.PinState);
                        strPin.Append(":");
                        strPin.Append((byte)0);
                        break;
                    }

                case EPinAction.Get:
                    {
                        // Get returns the fixed text '0000' after the Pin id, e.g. 'pin:
                        // <Pin>:0000'.
                        strPin.Append((int)EDataIdentifier.Pin);
                        strPin.Append(":");
                        strPin.Append("0000");
                        break;
                    }

                // Any action byte outside the listed members also gets 'pin: !', the same reply as
                // Check.
                default:
                    {
                        strPin.Append("!"); // action value not set!
                        break;
                    }
            }

            return new Message(strPin.ToString(), p_Sender);
        }

        /// <summary>
        /// Mirrors GetPinResponse for EPukAction, with p_Sender again used as the queue name, but
        /// it has no Status case.
        /// </summary>
        private Message GetPukResponse(string p_Sender, EPukAction p_Action, int p_Puk)
        {
            StringBuilder strPuk = new StringBuilder("puk: ");

            switch (p_Action)
            {
                // Check and Set both answer 'puk: !'.
                case EPukAction.Check:
                case EPukAction.Set:
                    {
                        strPuk.Append("!");
                        break;
                    }

                case EPukAction.Get:
                    {
                        // Get answers 'puk: <Puk>:10000000', with the id in decimal followed by a
                        // fixed eight-digit value.
                        strPuk.Append((int)EDataIdentifier.Puk);
                        strPuk.Append(":");
                        strPuk.Append("10000000");
                        break;
                    }

                // Unlisted actions, including Status-like values that EPukAction may hold, get the
                // same '!' reply as Check and Set.
                default:
                    {
                        strPuk.Append("!"); // param missing OR action value not set!
                        break;
                    }
            }

            return new Message(strPuk.ToString(), p_Sender);
        }
    }
}
