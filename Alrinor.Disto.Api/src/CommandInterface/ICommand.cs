/*
 * Declares the command protocol's token kinds and two contracts: one builds a CCmd from a command
 * string with none, one or several parameters, the other gathers tokens by data identifier into a
 * single result.
 */
using Alrinor.Disto.Api.HardwareInterface;
using System.Collections.Generic;

namespace Alrinor.Disto.Api.CommandInterface
{
    public enum ETokenKind
    {
        cmd,
        ok,
        error,
        trm,
        real,
        str,
        integer,
        sep
    }

    internal interface ICommandFactory
    {
        CCmd Create(string p_CommandStr);
        CCmd Create(string p_CommandStr, List<CToken> p_Params);
        CCmd Create(string p_CommandStr, Dictionary<EDataIdentifier, CToken> p_Params);
        CCmd Create(string p_CommandStr, string p_Param);
    }

    internal interface IResultBuilder
    {
        object GetResult();
        void Consolidate(EDataIdentifier p_Id, CToken p_Token);
    }
}
