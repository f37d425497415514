/*
 * Splits one reply or command line into tokens, keeping one token of lookahead: GetToken moves the
 * pending token into CurrToken and scans the next one from the shared read position _index, so a
 * caller can look at NextToken before consuming it. The first non-whitespace character picks the
 * kind: '!' ok, ':' separator, '#' string, '@' error code, a digit, sign or "NaN" a number, a
 * letter a command name. The end of the input gives a trm token, and further calls keep returning
 * it. Reset must come before each new input, because the position and both tokens carry over
 * between calls.
 */
using System;

namespace Alrinor.Disto.Api.CommandInterface
{
    /// <summary>
    /// Simple lexer to parse responses from the DISTO.
    /// This lexer processes a complete input.
    /// </summary>
    /// <remarks>
    /// See http://en.wikipedia.org/wiki/Lexical_analysis.
    /// </remarks>
    class CLexer
    {
        #region fields
        CToken _currToken;
        CToken _nextToken;

        /// <summary>
        /// Read position in the input; each scanning method moves it past what it consumed, so the
        /// next scan starts right there.
        /// </summary>
        int _index;
	    #endregion

        public CToken CurrToken
        {
            get { return _currToken; }
        }

        public CToken NextToken
        {
            get { return _nextToken; }
        }

        public int Index
        {
            get { return _index; }
        }

        public CToken GetToken(string input)
        {
            // The lookahead is empty only on the first call after Reset; it is filled here so the
            // shift below always has a token to move.
            if (_currToken == null && _nextToken == null)
            {
                _nextToken = GetNextToken(input);
            }
            _currToken = _nextToken;
            // Once trm is the pending token it is not rescanned, so every later call returns trm
            // again; loops that wait for trm therefore end.
            if (_nextToken.Kind != ETokenKind.trm)
            {
                _nextToken = GetNextToken(input);
            }
            return _currToken;
        }

        /// <summary>
        /// Must be called before a different string is passed, since GetToken otherwise scans from
        /// the position reached in the previous input.
        /// </summary>
        public void Reset()
        {
            _currToken = null;
            _nextToken = null;
            _index = 0;
        }

        CToken GetNextToken(string input)
        {
            CToken token;
            if (_index < input.Length)
            {
                char c;
                // Skips whitespace; c keeps the last character read, which is still whitespace
                // only when the input ended in whitespace.
                do
                {
                    c = input[_index];
                    if (Char.IsWhiteSpace(c))
                    {
                        ++_index;
                    }
                }
                while (_index < input.Length && Char.IsWhiteSpace(c));

                switch (c)
                {
                    // Reached only when trailing whitespace was skipped up to the end of the
                    // input; it ends the reply.
                    case '\r':
                    case ' ':
                    case '\n':
                    case '\t':
                        token = new CToken(ETokenKind.trm, '\r', _index);
                        break;

                    case '!':
                        _index++;
                        token = new CToken(ETokenKind.ok, c, _index);
                        break;

                    case ':':
                        _index++;
                        token = new CToken(ETokenKind.sep, c, _index);
                        break;

                    case '#':
                        // A string runs to the end of the input, so it is always the last token of
                        // a line.
                        string text = String(input);
                        token = new CToken(ETokenKind.str, text, _index + 1);
                        break;

                    case '@':
                        int errorCode = Error(input);
                        token = new CToken(ETokenKind.error, errorCode, _index + 2);
                        break;

                    default:
                        // IsNan is tested before the letter branch, so "NaN" becomes a real number
                        // and not a command name.
                        if (Char.IsNumber(c) || c.Equals('+') || c.Equals('-') || IsNan(input))
                        {
                            token = Number(input);
                        }
                        else if (Char.IsLetter(c))
                        {
                            token = Command(input);
                        }
                        else
                        {
                            throw new ExceptionCommandInterface(input, _index);
                        }
                        break;
                }
            }
            else
            {
                // Past the end the same trm token as for trailing whitespace is produced, with
                // '\r' as its value.
                token = new CToken(ETokenKind.trm, '\r', _index);
            }
            return token;
        }

        /// <summary>
        /// True only when the three characters at the read position are exactly "NaN"; fewer than
        /// three remaining characters give false.
        /// </summary>
        bool IsNan(string input)
        {
            if (input.Length < _index + 3)
            {
                return false;
            }

            string substr = input.Substring(_index, 3);
            return substr == "NaN";
        }

        /// <summary>
        /// Collects characters up to whitespace, ':' or the end without consuming the stopper, so a
        /// following ':' becomes its own separator token. A dot or "NaN" makes a real, anything
        /// else an integer: "33.33" gives real 33.33, "-42" gives integer -42.
        /// </summary>
        CToken Number(string p_Input)
        {
            string result = string.Empty;
            char c;
            do
            {
                c = p_Input[_index];
                if (!Char.IsWhiteSpace(c) && !c.Equals(':'))
                {
                    result += c.ToString();
                    ++_index;
                }
            }
            while (_index < p_Input.Length && (!Char.IsWhiteSpace(c) && !c.Equals(':')));

            if (result.Contains(".") || result == "NaN")
            {
                return new CToken(ETokenKind.real, Real(result), _index);
            }
            return new CToken(ETokenKind.integer, Integer(result), _index);
        }

        int Integer(string p_Input)
        {
            // Int32.Parse throws on text that is not an integer, such as "1e5" or "12a", and on
            // values outside the Int32 range.
            return Int32.Parse(p_Input);
        }

        double Real(string p_Input)
        {
            if (p_Input == "NaN")
            {
                return Double.NaN;
            }

            // InvariantCulture makes the dot the decimal separator whatever the culture of the
            // machine.
            return Double.Parse(p_Input, System.Globalization.CultureInfo.InvariantCulture);
        }

        string String(string p_Input)
        {
            char c = p_Input[_index];//the '#' test done before
            if (c != '#' || 1 > (p_Input.Length - _index))
            {
                throw new ExceptionCommandInterface(p_Input, _index);
            }
            _index++;

            //the rest of the string
            string strResult = p_Input.Substring(_index, (p_Input.Length - _index));
            // Moving to the end makes the next scan yield trm; whitespace and ':' belong to the
            // string, so "#ab: c" gives "ab: c".
            _index += strResult.Length;
            return strResult;
        }

        /// <summary>
        /// A command begins with a character.
        /// The rest must not contain a white space.
        /// </summary>
        /// <param name="p_Input"></param>
        /// <returns></returns>
        CToken Command(string p_Input)
        {
            string result = string.Empty;
            char c = p_Input[_index];
            if (!Char.IsLetter(c))
            {
                throw new ExceptionCommandInterface(p_Input, _index);
            }
            result += c.ToString();
            _index++;

            // Stops at whitespace, ':' or the end without consuming it; any other character that
            // is not a letter or digit throws. "gms:1" gives "gms" and leaves ':' for the
            // separator token.
            while (_index < p_Input.Length && !Char.IsWhiteSpace(c) && c != ':')
            {
                c = p_Input[_index];
                if (Char.IsLetterOrDigit(c))
                {
                    result += c.ToString();
                    ++_index;
                }
                else if (!Char.IsWhiteSpace(c) && c != ':')
                {
                    throw new ExceptionCommandInterface(p_Input, _index);
                }
            }
            return new CToken(ETokenKind.cmd, result, (_index + result.Length));
        }

        Byte[] Bytes(string p_Input)
        {
            return null;
        }
        /// <summary>
        /// @E40: No measurement was performed because
        /// the laser pointer is not activated
        /// </summary>
        /// <param name="p_Input"></param>
	    /// <returns></returns>
	    int Error(string p_Input)
	    {
            // Needs "@E" followed by at least one digit: "@E40" gives 40. The code ends at the
            // first character that is not a digit.
            string strResult = string.Empty;
            if (p_Input[_index] != '@' || 3 > (p_Input.Length - _index))
            {
                throw new ExceptionCommandInterface(p_Input, _index);
            }
            ++_index;
            if (p_Input[_index] != 'E' || 2 > (p_Input.Length - _index))
            {
                throw new ExceptionCommandInterface(p_Input, _index);
            }
            ++_index;
            char c;
            do
            {
                c = p_Input[_index];
                if (Char.IsDigit(c))
                {
                    strResult += c.ToString();
                    ++_index;
                }
            }
            while (_index < p_Input.Length && Char.IsDigit(c));

		    // "@E" followed by a non-digit leaves strResult empty and is rejected here.
		    if (strResult.Length == 0)
		    {
                throw new ExceptionCommandInterface(p_Input, _index);
            }
		    return Int32.Parse(strResult);
	    }
    }
}
