/*
 * Reads JSON text into a JObject under strict rules, reads required string properties from it, and
 * finds the Unity project root folder. TryParseObject checks null input and size first. It then
 * runs StrictSyntaxValidator, a hand-written scanner, over the raw text. Only text that passes the
 * scanner is loaded through Newtonsoft's JsonTextReader, and the result is rejected if its root is
 * not an object, if it holds comments or if more tokens follow it. Failures come back as a false
 * result with a Japanese error string. UnityProjectPath derives the project root from the parent
 * of Application.dataPath.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// 厳格なJSON検証部品（Editor専用）。
    /// </summary>
    internal static class StrictJsonUtility
    {
        /// <summary>
        /// Sets value only on success; on every failure path it returns false with error set and
        /// value left null.
        /// </summary>
        public static bool TryParseObject(string json, int maxUtf8Bytes, out JObject value, out string error)
        {
            value = null; error = null;
            if (json == null) { error = "JSON が null です。"; return false; }
            // Quick pre-check that avoids encoding huge input: each UTF-16 char takes at least one
            // UTF-8 byte, so a char count above the limit means the byte count is above it too. A
            // limit of zero or less rejects every input.
            if (maxUtf8Bytes <= 0 || json.Length > maxUtf8Bytes) { error = "JSON のサイズが上限を超えています。"; return false; }
            try
            {
                if (System.Text.Encoding.UTF8.GetByteCount(json) > maxUtf8Bytes) { error = "JSON のサイズが上限を超えています。"; return false; }
                // The scanner runs before Newtonsoft so that looser forms its reader might accept,
                // such as single-quoted strings, are rejected before loading.
                if (!StrictSyntaxValidator.TryValidate(json, out error)) return false;
                using (var stream = new StringReader(json)) using (var reader = new JsonTextReader(stream))
                {
                    // Dates stay plain strings and numbers load as decimal rather than double; the
                    // depth limit matches the one the scanner enforces.
                    reader.CloseInput = true; reader.DateParseHandling = DateParseHandling.None; reader.FloatParseHandling = FloatParseHandling.Decimal; reader.MaxDepth = UpdaterConstants.MaxJsonDepth;
                    // Comments are loaded as tokens so ContainsComment can find them. Duplicate
                    // property names make Load throw a JsonReaderException, which the
                    // JsonException catch turns into an error.
                    var settings = new JsonLoadSettings { CommentHandling = CommentHandling.Load, DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error, LineInfoHandling = LineInfoHandling.Ignore };
                    // JToken.Load needs the reader already positioned on the first token.
                    if (!reader.Read()) { error = "JSON が空です。"; return false; }
                    var root = JToken.Load(reader, settings);
                    var obj = root as JObject;
                    if (obj == null) { error = "JSON のルートはオブジェクトである必要があります。"; return false; }
                    if (ContainsComment(root)) { error = "JSON コメントは許可されていません。"; return false; }
                    // Any token after the root fails on the first pass, because the body returns.
                    // Trailing whitespace alone makes Read return false and passes.
                    while (reader.Read()) { error = reader.TokenType == JsonToken.Comment ? "JSON コメントは許可されていません。" : "JSON の末尾に余分な値があります。"; return false; }
                    value = obj; return true;
                }
            }
            catch (JsonException ex) { error = "JSON を解析できません: " + ex.Message; return false; }
            catch (ArgumentException ex) { error = "JSON を解析できません: " + ex.Message; return false; }
        }

        /// <summary>
        /// Matches the name with exact, case-sensitive comparison. A JSON null or a non-string
        /// value counts as missing, and an empty string is rejected separately. value must not be
        /// null.
        /// </summary>
        public static bool TryGetRequiredString(JObject value, string propertyName, out string propertyValue, out string error)
        {
            propertyValue = null; error = null;
            var property = value.Property(propertyName, StringComparison.Ordinal);
            if (property == null || property.Value.Type != JTokenType.String) { error = $"必須文字列 '{propertyName}' がありません。"; return false; }
            propertyValue = (string)property.Value;
            if (string.IsNullOrEmpty(propertyValue)) { error = $"必須文字列 '{propertyName}' が空です。"; return false; }
            return true;
        }

        /// <summary>
        /// Descendants walks every nested level, so a comment deep inside an array or object is
        /// found too.
        /// </summary>
        static bool ContainsComment(JToken token)
        {
            if (token.Type == JTokenType.Comment) return true;
            var container = token as JContainer; if (container == null) return false;
            foreach (var item in container.Descendants()) if (item.Type == JTokenType.Comment) return true;
            return false;
        }

        /// <summary>
        /// Recursive-descent checker that walks the text with a single cursor, _position. Each Try
        /// method starts at the cursor and leaves it just past what it read. _error holds only the
        /// first failure.
        /// </summary>
        sealed class StrictSyntaxValidator
        {
            readonly string _json; int _position; string _error;
            StrictSyntaxValidator(string json) { _json = json; }
            public static bool TryValidate(string json, out string error) { var validator = new StrictSyntaxValidator(json); var ok = validator.TryReadDocument(); error = validator._error; return ok; }
            /// <summary>
            /// Accepts exactly one value, with only whitespace around it.
            /// </summary>
            bool TryReadDocument() { SkipWhitespace(); if (!TryReadValue(0)) return false; SkipWhitespace(); return _position == _json.Length || Fail("JSON の末尾に余分な文字があります。"); }
            /// <summary>
            /// Depth grows only when entering an object or array. For "[[1]]" the outer array is
            /// depth 1 and the inner one depth 2.
            /// </summary>
            bool TryReadValue(int depth)
            {
                if (_position >= _json.Length) return Fail("JSON の値がありません。");
                switch (_json[_position])
                {
                    case '{': return TryReadObject(depth + 1);
                    case '[': return TryReadArray(depth + 1);
                    case '"': return TryReadString();
                    case 't': return TryReadKeyword("true");
                    case 'f': return TryReadKeyword("false");
                    case 'n': return TryReadKeyword("null");
                    case '-': return TryReadNumber();
                }
                return IsDigit(_json[_position]) ? TryReadNumber() : Fail("JSON に許可されていない値があります。");
            }
            bool TryReadObject(int depth)
            {
                if (depth > UpdaterConstants.MaxJsonDepth) return Fail("JSON の深さが上限を超えています。");
                // Skips the opening brace; "{}" and "{ }" return at once as empty objects.
                _position++; SkipWhitespace(); if (TryConsume('}')) return true;
                while (true)
                {
                    if (_position >= _json.Length || _json[_position] != '"') return Fail("JSON オブジェクトのキーは二重引用符付き文字列である必要があります。");
                    if (!TryReadString()) return false;
                    SkipWhitespace(); if (!TryConsume(':')) return Fail("JSON オブジェクトの区切り ':' がありません。");
                    SkipWhitespace(); if (!TryReadValue(depth)) return false;
                    SkipWhitespace(); if (TryConsume('}')) return true;
                    if (!TryConsume(',')) return Fail("JSON オブジェクトの区切りが不正です。");
                    // After a comma another key must follow, so "{\"a\":1,}" fails here.
                    SkipWhitespace(); if (_position >= _json.Length || _json[_position] == '}') return Fail("JSON オブジェクトの末尾カンマは許可されていません。");
                }
            }
            bool TryReadArray(int depth)
            {
                if (depth > UpdaterConstants.MaxJsonDepth) return Fail("JSON の深さが上限を超えています。");
                _position++; SkipWhitespace(); if (TryConsume(']')) return true;
                while (true)
                {
                    if (!TryReadValue(depth)) return false; SkipWhitespace(); if (TryConsume(']')) return true;
                    // Same trailing-comma rule as objects: "[1,]" fails, "[1,2]" passes.
                    if (!TryConsume(',')) return Fail("JSON 配列の区切りが不正です。"); SkipWhitespace(); if (_position >= _json.Length || _json[_position] == ']') return Fail("JSON 配列の末尾カンマは許可されていません。");
                }
            }
            /// <summary>
            /// The cursor must be on the opening quote. The loop ends only at an unescaped closing
            /// quote, so reaching the end of the text means the string was left open.
            /// </summary>
            bool TryReadString()
            {
                if (!TryConsume('"')) return false;
                while (_position < _json.Length)
                {
                    char ch = _json[_position++];
                    if (ch == '"') return true;
                    // Raw characters below U+0020, such as a literal newline, must be written as
                    // escapes.
                    if (ch < ' ') return Fail("JSON 文字列に制御文字があります。");
                    if (ch == '\\')
                    {
                        if (_position >= _json.Length) return Fail("JSON 文字列のエスケープが途中で終了しています。");
                        char escape = _json[_position++];
                        switch (escape)
                        {
                            case '"': case '\\': case '/': case 'b': case 'f': case 'n': case 'r': case 't': continue;
                            case 'u': if (TryReadEscapedUnicodeScalar()) continue; return Fail("JSON 文字列のエスケープが不正です。");
                            default: return Fail("JSON 文字列のエスケープが不正です。");
                        }
                    }
                    // A raw high surrogate must be followed at once by a low surrogate, and the
                    // pair is skipped as one character. A lone low surrogate fails on the next
                    // check.
                    if (char.IsHighSurrogate(ch))
                    {
                        if (_position >= _json.Length || !char.IsLowSurrogate(_json[_position])) return Fail("JSON 文字列に不正なサロゲートがあります。");
                        _position++;
                        continue;
                    }
                    if (char.IsLowSurrogate(ch)) return Fail("JSON 文字列に不正なサロゲートがあります。");
                }
                return Fail("JSON 文字列が閉じられていません。");
            }
            bool TryReadEscapedUnicodeScalar()
            {
                int unit;
                if (!TryReadHexCodeUnit(out unit)) return false;
                if (unit >= 0xD800 && unit <= 0xDBFF)
                {
                    if (_position + 2 > _json.Length || _json[_position] != '\\' || _json[_position + 1] != 'u') return false;
                    _position += 2;
                    int low;
                    return TryReadHexCodeUnit(out low) && low >= 0xDC00 && low <= 0xDFFF;
                }
                return unit < 0xDC00 || unit > 0xDFFF;
            }
            /// <summary>
            /// Reads exactly four hex digits, most significant first: "00e9" builds 0, 0, 0x0E,
            /// then 0xE9 (233).
            /// </summary>
            bool TryReadHexCodeUnit(out int codeUnit)
            {
                codeUnit = 0;
                if (_position + 4 > _json.Length) return false;
                for (int i = 0; i < 4; i++)
                {
                    int digit = DecodeHexCharacter(_json[_position++]);
                    if (digit < 0) return false;
                    codeUnit = (codeUnit << 4) | digit;
                }
                return true;
            }
            /// <summary>
            /// Follows JSON number grammar: optional minus, then either a single 0 or digits
            /// starting 1 to 9, an optional fraction and an optional exponent. "-0.5e+3" passes;
            /// "01", "1.", "1e" and "-" fail.
            /// </summary>
            bool TryReadNumber()
            {
                // The minus sign is optional, so the result of TryConsume is ignored on purpose.
                TryConsume('-'); if (_position >= _json.Length) return Fail("JSON 数値が途中で終了しています。");
                if (TryConsume('0')) { if (_position < _json.Length && IsDigit(_json[_position])) return Fail("JSON 数値に先頭ゼロがあります。"); }
                else { if (_position >= _json.Length || _json[_position] < '1' || _json[_position] > '9') return Fail("JSON 数値の整数部が不正です。"); while (_position < _json.Length && IsDigit(_json[_position])) _position++; }
                if (TryConsume('.')) { if (_position >= _json.Length || !IsDigit(_json[_position])) return Fail("JSON 数値の小数部が不正です。"); while (_position < _json.Length && IsDigit(_json[_position])) _position++; }
                if (_position < _json.Length && (_json[_position] == 'e' || _json[_position] == 'E'))
                {
                    _position++; if (_position < _json.Length && (_json[_position] == '+' || _json[_position] == '-')) _position++;
                    if (_position >= _json.Length || !IsDigit(_json[_position])) return Fail("JSON 数値の指数部が不正です。"); while (_position < _json.Length && IsDigit(_json[_position])) _position++;
                }
                return true;
            }
            /// <summary>
            /// Needs an exact, case-sensitive match. For "trueX" the keyword itself passes, and the
            /// X then fails as a bad separator or trailing text.
            /// </summary>
            bool TryReadKeyword(string keyword) { if (_position + keyword.Length > _json.Length || !string.Equals(_json.Substring(_position, keyword.Length), keyword, StringComparison.Ordinal)) return Fail("JSON の予約語が不正です。"); _position += keyword.Length; return true; }
            /// <summary>
            /// Only the four JSON whitespace characters are skipped; other Unicode spaces fail as
            /// unexpected values.
            /// </summary>
            void SkipWhitespace() { while (_position < _json.Length) { char ch = _json[_position]; if (ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n') break; _position++; } }
            bool TryConsume(char character) { if (_position >= _json.Length || _json[_position] != character) return false; _position++; return true; }
            /// <summary>
            /// Keeps only the first message, with the cursor offset appended. It always returns
            /// false so callers can write "return Fail(...)".
            /// </summary>
            bool Fail(string message) { if (_error == null) _error = message + " 位置: " + _position; return false; }
            static bool IsDigit(char value) => value >= '0' && value <= '9';
            /// <summary>
            /// Returns -1 for any non-hex character, which TryReadHexCodeUnit treats as failure.
            /// </summary>
            static int DecodeHexCharacter(char value) => value >= '0' && value <= '9' ? value - '0' : value >= 'a' && value <= 'f' ? value - 'a' + 10 : value >= 'A' && value <= 'F' ? value - 'A' + 10 : -1;
        }
    }

    internal static class UnityProjectPath
    {
        /// <summary>
        /// For a dataPath of ".../MyProject/Assets" this returns the full path ".../MyProject". It
        /// throws InvalidOperationException if the path is empty, has no parent, or its last folder
        /// is not named Assets, compared case-insensitively.
        /// </summary>
        internal static string GetProjectRoot()
        {
            var assetsPath = UnityEngine.Application.dataPath;
            if (string.IsNullOrWhiteSpace(assetsPath)) throw new InvalidOperationException("UnityプロジェクトのAssetsパスを取得できません。");
            var fullAssetsPath = Path.GetFullPath(assetsPath);
            var projectRoot = System.IO.Directory.GetParent(fullAssetsPath)?.FullName;
            if (string.IsNullOrWhiteSpace(projectRoot) || !string.Equals(Path.GetFileName(fullAssetsPath), "Assets", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unityプロジェクトルートを特定できません。");
            return Path.GetFullPath(projectRoot);
        }
    }
}
