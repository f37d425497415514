/*
 * Carries an exception captured when the command is created. Execute passes that exception and the
 * context to the current state's CleanupStop without any cast, then returns true.
 */
using System;

using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CCommandCleanupStop : CCommandSensor
  {
    private readonly Exception _ExceptionContext;
    public CCommandCleanupStop(StateMachineContext p_Context, Exception p_ExceptionContext)
      : base(p_Context)
    {
      _ExceptionContext = p_ExceptionContext;
    }

    public override bool Execute(SubsystemState p_CurrentState)
    {
      p_CurrentState.CleanupStop(_Context, _ExceptionContext);
      return true;
    }
  }
}
