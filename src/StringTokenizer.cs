using System;

namespace RLA {
	/// <summary>
	/// Represents a string with a pointer to the current position with the string.
	/// Various methods are implemented that are faster than the .Net BCL methods
	/// when analyzing byte arrays.
	/// </summary>
	public class StringTokenizer {
		/// <summary>
		/// Used as a wrapper for Byte[] and Char[].
		/// </summary>
		private class StringTokenizerChars {
			private byte[] m_sby;
			private char[] m_sch;
			private int m_nStart;
			private int m_nLen;
			public StringTokenizerChars(byte[] s, int nStart, int nLen) {
				m_sby = s;
				m_nStart = nStart;
				m_nLen = nLen;
			}
			public StringTokenizerChars(char[] s, int nStart, int nLen) {
				m_sch = s;
				m_nStart = nStart;
				m_nLen = nLen;
			}
			/// <summary>
			/// Bytes are widened one to one into chars, so only single-byte text reads correctly
			/// from a byte buffer.
			/// </summary>
			public char this[int nPos] {
				get {
					return m_sby != null 
						? (char)m_sby[nPos + m_nStart]
						: m_sch[nPos + m_nStart];
				}
			}
			/// <summary>
			/// Length is the window size given at construction, not the length of the backing
			/// array.
			/// </summary>
			public int Length {
				get { return m_nLen; }
			}
			public int Start {
				get { return m_nStart; }
			}
		}
		
		private StringTokenizerChars	m_s;
		private int						m_nPos;
		private int						m_nTokenStart;
		private bool					m_bIncludeTokens;
		private string					m_tokens;

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the StringTokenizer class.
		/// </summary>
		/// <param name="s">The string to tokenize.</param>
		/// <param name="tokens">The string or strings to search for.</param>
		/// <param name="bIncludeTokens">Determines whether or not tokens are included in the token set.  True means to include tokens when splitting.</param>
		public StringTokenizer(string s, string tokens, bool bIncludeTokens) {
			char[] chs = s.ToCharArray();
			m_s = new StringTokenizerChars(chs, 0, chs.Length);
			m_tokens = tokens;
			m_bIncludeTokens = bIncludeTokens;
		}

		/// <summary>
		/// Initializes a new instance of the StringTokenizer class.
		/// </summary>
		/// <param name="s">The byte array to tokenize.</param>
		/// <param name="nStart">The position within the supplied byte array where tokenizing is to begin.</param>
		/// <param name="tokens">The string or strings to search for.</param>
		/// <param name="bIncludeTokens">Determines whether or not tokens are included in the token set.  True means to include tokens when splitting.</param>
		public StringTokenizer(byte[] s, int nStart, int nLen, string tokens, bool bIncludeTokens) {
			m_s = new StringTokenizerChars(s, nStart, nLen);
			m_tokens = tokens;
			m_bIncludeTokens = bIncludeTokens;
		}

		/// <summary>
		/// Initializes a new instance of the StringTokenizer class.
		/// </summary>
		/// <param name="s">The array of characters to tokenize.</param>
		/// <param name="nStart">The position within the supplied char array where tokenizing is to begin.</param>
		/// <param name="tokens">The string or strings to search for.</param>
		/// <param name="bIncludeTokens">Determines whether or not tokens are included in the token set.  True means to include tokens when splitting.</param>
		public StringTokenizer(char[] s, int nStart, int nLen, string tokens, bool bIncludeTokens) {
			m_s = new StringTokenizerChars(s, nStart, nLen);
			m_tokens = tokens;
			m_bIncludeTokens = bIncludeTokens;
		}

		/// <summary>
		/// Initializes a new instance of the StringTokenizer class.
		/// </summary>
		/// <param name="s">The string to tokenize.</param>
		/// <param name="tokens">The string or strings to search for.</param>
		public StringTokenizer(string s, string tokens) : this(s, tokens, false /*by default do not include tokens*/ ) {}

		#endregion
		
		#region Public Methods

		/// <summary>
		/// Gets the next token from this string.
		/// </summary>
		public string GetNextToken() {
			// Skipping delimiters first makes a run of delimiters never yield empty tokens when
			// tokens are excluded.
			lock (m_s) {
				SkipToNextToken();

				if (m_nPos >= m_s.Length)
					return null;
				// TokenStart is stored relative to the backing array, not the window.
				m_nTokenStart = m_nPos + m_s.Start;
				
				int i = GetNextTokenPos(m_s.Length - m_nPos);
				// With no further delimiter the token runs to the end; if a delimiter sits at the
				// current position (only when tokens are included) the delimiter itself is
				// returned as the token.
				int j = (i == -1 ? m_s.Length : (i == m_nPos ? i + GetTokenLength() : i));

				string sTkn = Substring(m_s, m_nPos, j - m_nPos);

				m_nPos = j;

				return sTkn;
			}
		}

		/// <summary>
		/// Gets the number of tokens left in the string.
		/// </summary>
		public uint CountTokens() {
			// The position is saved and restored so counting does not consume tokens.
			int nPosSave = m_nPos;
			uint nCnt = 0;
			lock (m_s) {
				while (HasMoreTokens()) {
					GetNextToken();
					++nCnt;
				}
				m_nPos = nPosSave;
			}
			return nCnt;
		}

		/// <summary>
		/// Indicates if there are more tokens to be obtained from this string.
		/// </summary>
		/// <returns>True, if there are more tokens.</returns>
		public bool HasMoreTokens() {
			SkipToNextToken();
			return m_nPos < m_s.Length;
		}

		#endregion

		#region Private Methods

		private static string Substring(StringTokenizerChars chs, int nStart, int nLen) {
			char[] chout = new char[nLen];
			for (int i = 0; i < nLen; ++i)
				chout[i] = chs[nStart + i];
			return new string(chout);
		}

		private static int IndexOf(StringTokenizerChars chs, string search, int nStart, int nLen) {
			char[] chsearch = search.ToCharArray();
			// The last start tried leaves room for the whole search string, so no read passes the
			// window end.
			for (int i = nStart; i < nStart + nLen - chsearch.Length + 1; ++i) {
				bool bFound = true;
				for (int j = 0; j < chsearch.Length; ++j) {
					if (chs[j + i] != chsearch[j]) {
						bFound = false;
						break;
					}
				}
				if (bFound)
					return i;
			}
			return -1;
		}

		private static int IndexOfAny(StringTokenizerChars chs, char[] srch, int nStart, int nLen) {
			for (int i = nStart; i < nStart + nLen; ++i) {
				for (int j = 0; j < srch.Length; ++j) {
					if (chs[i] == srch[j])
						return i;
				}
			}
			return -1;
		}

		private int GetNextTokenPos(int nLen) {
			// A tokens string starting with "**" means the rest is one multi-character delimiter,
			// e.g. "**\r\n" splits on CRLF; otherwise each character is a separate delimiter.
			if (m_tokens.StartsWith("**")) {	// Multiple character search mode.
				// When asked to look past the end, no match is reported instead of reading outside
				// the window.
				return m_nPos + nLen > m_s.Length ? -1 : IndexOf(m_s, m_tokens.Substring(2), m_nPos, nLen);
			}

			// Otherwise just search for any character in the m_tokens, a single character at a time.
			return IndexOfAny(m_s, m_tokens.ToCharArray(), m_nPos, nLen);
		}

		private int GetTokenLength() {							// multiple character search mode (to allow for a single asterix delimeter)
			// Single-character mode always advances by one; multi-character mode advances by the
			// delimiter length.
			return !m_tokens.StartsWith("**") ? 1 : m_tokens.Length - 2;
		}

		private void SkipToNextToken() {
			lock (m_s) {
				int nTknLen = GetTokenLength();
				// Searching only a delimiter-length span at the current position tests whether a
				// delimiter starts exactly here.
				while (!m_bIncludeTokens && m_nPos < m_s.Length && GetNextTokenPos(nTknLen) == m_nPos)
					m_nPos += nTknLen;
			}
		}
		#endregion
		
		#region Public Properties

		/// <summary>
		/// The position index of the search pointer within the string.
		/// </summary>
		public int Position { get { return m_nPos + m_s.Start; } }

		/// <summary>
		/// The index within the original string where the last token returned occurs
		/// </summary>
		public int TokenStart { get { return m_nTokenStart; } }

		#endregion
	}
}
