// Stand-in of the environment's language model manager: an identifier scanner and the language
// models that objects hand to the compiler, kept per object.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.Host
{
    class LanguageModelManager : ILanguageModelManager
    {
        /// <summary>The stored models by project and object: the object's name when stored, and the model.</summary>
        public readonly Dictionary<Tuple<int, Guid>, KeyValuePair<string, string>> Models = new Dictionary<Tuple<int, Guid>, KeyValuePair<string, string>>();

        public IScanner CreateScanner(string stText, bool bIdentifiers, bool bKeywords, bool bLiterals, bool bComments)
        {
            return new Scanner(stText ?? string.Empty);
        }

        public void Store(int nProjectHandle, Guid objectGuid, string stName, string stModel)
        {
            Models[Tuple.Create(nProjectHandle, objectGuid)] = new KeyValuePair<string, string>(stName, stModel);
        }

        public void RemoveLanguageModelOfObject(int nProjectHandle, Guid objectGuid)
        {
            KeyValuePair<string, string> model;
            var key = Tuple.Create(nProjectHandle, objectGuid);
            if (Models.TryGetValue(key, out model) && Models.Remove(key))
                HostServices.Out("language model removed: " + model.Key);
        }

        /// <summary>
        /// Reads identifiers: a letter or '_' followed by letters, digits and single '_'s. A keyword
        /// of the language is no identifier.
        /// </summary>
        private class Scanner : IScanner
        {
            private static readonly Regex s_identifier = new Regex(@"\G[A-Za-z_](_?[A-Za-z0-9])*_?");
            private static readonly HashSet<string> s_keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ABSTRACT", "ACTION", "AND", "ARRAY", "AT", "BOOL", "BY", "BYTE", "CASE", "CONSTANT", "DATE", "DINT", "DO",
                "DWORD", "ELSE", "ELSIF", "END_ACTION", "END_CASE", "END_FOR", "END_FUNCTION", "END_FUNCTION_BLOCK", "END_IF",
                "END_METHOD", "END_PROGRAM", "END_PROPERTY", "END_REPEAT", "END_STRUCT", "END_TYPE", "END_VAR", "END_WHILE",
                "EXIT", "EXTENDS", "FALSE", "FOR", "FUNCTION", "FUNCTION_BLOCK", "IF", "IMPLEMENTS", "INT", "INTERFACE",
                "LREAL", "LWORD", "METHOD", "MOD", "NOT", "OF", "OR", "POINTER", "PROGRAM", "PROPERTY", "REAL", "REFERENCE",
                "REPEAT", "RETURN", "SINT", "STRING", "STRUCT", "SUPER", "THEN", "THIS", "TIME", "TO", "TRUE", "TYPE",
                "UDINT", "UINT", "ULINT", "UNTIL", "USINT", "VAR", "VAR_GLOBAL", "VAR_INPUT", "VAR_IN_OUT", "VAR_OUTPUT",
                "VAR_STAT", "VAR_TEMP", "WHILE", "WORD", "WSTRING", "XOR",
            };
            private readonly string _stText;
            private int _nPos;

            public Scanner(string stText) { _stText = stText; }

            public int Match(TokenType type, bool bConsume, out IToken token)
            {
                token = null;
                Match match = type == TokenType.Identifier ? s_identifier.Match(_stText, _nPos) : System.Text.RegularExpressions.Match.Empty;
                if (!match.Success || match.Length == 0 || s_keywords.Contains(match.Value))
                    return 0;
                token = new Token();
                if (bConsume)
                    _nPos += match.Length;
                return match.Length;
            }
        }

        private class Token : IToken
        {
        }
    }
}
