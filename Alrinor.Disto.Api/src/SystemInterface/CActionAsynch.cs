/*
 * Wraps single sensor requests as asynchronous Action objects, each built with an identifier from
 * EActionIdentifiers and a StateMachineContext. When run, every ExecuteAction here casts the
 * stored context to CSensorImplementation and forwards the action's parameters to the matching
 * CommandInterpreter method. The SyncObject that method returns is passed back unchanged, so the
 * caller waits on whatever the interpreter produced. Parameters are set through properties after
 * construction and are read only inside ExecuteAction, so they must be assigned before the action
 * runs. A context of any other type makes the cast throw InvalidCastException.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using Alrinor.Disto.Api.AsyncSubsystem;
    
    /// <summary>
    /// Sends a PIN operation: the PinAction chooses what to do and Pin carries the number, both
    /// defaulting to the enum's zero value and 0 when never set.
    /// </summary>
    internal class CActionPin : Action
    {
        /// <summary>
        /// Passed to the base constructor, so every instance carries this one identifier.
        /// </summary>
        public const uint ActionID = (uint)EActionIdentifiers.Pin;

        private Alrinor.Disto.Api.HardwareInterface.EPinAction _Action;
        private int _Pin;

        public Alrinor.Disto.Api.HardwareInterface.EPinAction PinAction
        {
            get { return _Action; }
            set { _Action = value; }
        }

        public int Pin
        {
            get { return _Pin; }
            set { _Pin = value; }
        }

        public CActionPin(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            // The cast fixes this action to a CSensorImplementation context; any other context
            // type throws InvalidCastException before the interpreter is reached.
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            // Both fields are read here at execution time, so changes made to the properties after
            // construction but before execution take effect.
            return local_SensorImplementation.CommandInterpreter.Pin(_Action, _Pin);
        }
    }

    /// <summary>
    /// Same pattern as CActionPin, forwarding a PUK operation and its number instead.
    /// </summary>
    internal class CActionPuk : Action
    {
        public const uint ActionID = (uint)EActionIdentifiers.Puk;

        private Alrinor.Disto.Api.HardwareInterface.EPukAction _Action;
        private int _Puk;

        public Alrinor.Disto.Api.HardwareInterface.EPukAction PukAction
        {
            get { return _Action; }
            set { _Action = value; }
        }

        public int Puk
        {
            get { return _Puk; }
            set { _Puk = value; }
        }

        public CActionPuk(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            return local_SensorImplementation.CommandInterpreter.Puk(_Action, _Puk);
        }
    }

    /// <summary>
    /// Forwards a brightness setting; the value is stored as given and passed through without
    /// checks.
    /// </summary>
    internal class CActionSetImageBrightness : Action
    {
        public const uint ActionID = (uint)EActionIdentifiers.SetImageBrightness;

        private Alrinor.Disto.Api.HardwareInterface.ImageBrightness _ImageBrightness;

        public Alrinor.Disto.Api.HardwareInterface.ImageBrightness ImageBrightness
        {
            get { return _ImageBrightness; }
            set { _ImageBrightness = value; }
        }

        public CActionSetImageBrightness(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            return local_SensorImplementation.CommandInterpreter.SetImageBrightness(_ImageBrightness);
        }
    }

    /// <summary>
    /// Forwards a zoom setting to the interpreter in the same way as the brightness action.
    /// </summary>
    internal class CActionSetImageZoom : Action
    {
        public const uint ActionID = (uint)EActionIdentifiers.SetImageZoom;

        private Alrinor.Disto.Api.HardwareInterface.ImageZoom _ImageZoom;

        public Alrinor.Disto.Api.HardwareInterface.ImageZoom ImageZoom
        {
            get { return _ImageZoom; }
            set { _ImageZoom = value; }
        }

        public CActionSetImageZoom(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            return local_SensorImplementation.CommandInterpreter.SetImageZoom(_ImageZoom);
        }
    }

    /// <summary>
    /// Requests one data item, selected by the ID set before execution.
    /// </summary>
    internal class CActionGetValue : Action
    {
        public const uint ActionID = (uint)EActionIdentifiers.GetValue;

        private Alrinor.Disto.Api.HardwareInterface.EDataIdentifier _Id;

        public Alrinor.Disto.Api.HardwareInterface.EDataIdentifier ID
        {
            get { return _Id; }
            set { _Id = value; }
        }

        public CActionGetValue(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            // Reads the identifier through the ID property, which simply returns _Id.
            return local_SensorImplementation.CommandInterpreter.GetValue(ID);
        }
    }

    /// <summary>
    /// Generic write action for one data item. Unlike the other actions, the identifier comes from
    /// the caller, who picks ActionIntegerID, ActionDoubleID or ActionStringID to match T; nothing
    /// here checks that the chosen identifier and T agree.
    /// </summary>
    internal class CActionSetValue<T> : Action
    {
        public const uint ActionIntegerID = (uint)EActionIdentifiers.SetIntegerValue;
        public const uint ActionDoubleID = (uint)EActionIdentifiers.SetDoubleValue;
        public const uint ActionStringID = (uint)EActionIdentifiers.SetStringValue;

        private Alrinor.Disto.Api.HardwareInterface.EDataIdentifier _DataId;
        private T _Value;

        public Alrinor.Disto.Api.HardwareInterface.EDataIdentifier DataID
        {
            get { return _DataId; }
            set { _DataId = value; }
        }

        public T Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        /// <summary>
        /// The chosen identifier goes to the base unchanged; any uint is accepted.
        /// </summary>
        public CActionSetValue(uint p_ActionID, StateMachineContext context)
            : base(p_ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation sensorImplementation = (CSensorImplementation)_Context;
            // This is the only action here that translates exceptions.
            try
            {
                return sensorImplementation.CommandInterpreter.SetValue<T>(DataID, Value);
            }
            catch (Alrinor.Disto.Api.CommandInterface.ExceptionCommandInterface exception)
            {
                throw new ExceptionCleanupStop(exception);
            }
        }
    }

    /// <summary>
    /// Parameterless query for the sensor face; the interpreter's SyncObject is returned as is.
    /// </summary>
    internal class CActionGetFace : Action
    {
        public const uint ActionID = (uint)EActionIdentifiers.GetFace;

        public CActionGetFace(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            return local_SensorImplementation.CommandInterpreter.GetFace();
        }
    }

    /// <summary>
    /// Parameterless temperature query following the same forward-and-return pattern.
    /// </summary>
    internal class CActionGetTemperature : Action
    {
        public const uint ActionID = (uint)EActionIdentifiers.GetTemperatures;

        public CActionGetTemperature(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            return local_SensorImplementation.CommandInterpreter.GetTemperatures();
        }
    }

    /// <summary>
    /// Parameterless battery query following the same forward-and-return pattern.
    /// </summary>
    internal class CActionGetBatteryState : Action
    {
        public const uint ActionID = (uint)EActionIdentifiers.GetBatteryState;

        public CActionGetBatteryState(StateMachineContext context)
            : base(ActionID, context)
        {
        }


        protected override SyncObject ExecuteAction()
        {
            CSensorImplementation local_SensorImplementation = (CSensorImplementation)_Context;
            return local_SensorImplementation.CommandInterpreter.GetBatteryState();
        }
    }
}
