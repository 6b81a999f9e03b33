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
        public readonly Dictionary<Tuple<int, Guid>, string> Models = new Dictionary<Tuple<int, Guid>, string>();

        public IScanner CreateScanner(string stText, bool bIdentifiers, bool bKeywords, bool bLiterals, bool bComments)
        {
            return new Scanner(stText ?? string.Empty);
        }

        public void RemoveLanguageModelOfObject(int nProjectHandle, Guid objectGuid)
        {
            if (Models.Remove(Tuple.Create(nProjectHandle, objectGuid)))
                HostServices.Out("language model removed: " + HostServices.ObjectManager.GetFullName(nProjectHandle, objectGuid));
        }

        /// <summary>Reads identifiers: a letter or '_' followed by letters, digits and single '_'s.</summary>
        private class Scanner : IScanner
        {
            private static readonly Regex s_identifier = new Regex(@"\G[A-Za-z_](_?[A-Za-z0-9])*_?");
            private readonly string _stText;
            private int _nPos;

            public Scanner(string stText) { _stText = stText; }

            public int Match(TokenType type, bool bConsume, out IToken token)
            {
                token = null;
                Match match = type == TokenType.Identifier ? s_identifier.Match(_stText, _nPos) : System.Text.RegularExpressions.Match.Empty;
                if (!match.Success || match.Length == 0)
                    return 0;
                token = new Token(type, match.Value);
                if (bConsume)
                    _nPos += match.Length;
                return match.Length;
            }
        }

        private class Token : IToken
        {
            public Token(TokenType type, string stText) { Type = type; Text = stText; }
            public TokenType Type { get; }
            public string Text { get; }
        }
    }
}
