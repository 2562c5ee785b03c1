using System.Collections.Generic;
using RLA;
using Xunit;

namespace RLA.Tests
{
	public class StringTokenizerTests
	{
		private static List<string> Tokens(StringTokenizer st)
		{
			List<string> tokens = new List<string>();
			while (st.HasMoreTokens())
				tokens.Add(st.GetNextToken());
			return tokens;
		}

		[Fact]
		public void SingleCharacterModeSkipsRunsOfDelimiters()
		{
			// A leading delimiter and a run of delimiters yield no empty tokens.
			StringTokenizer st = new StringTokenizer(",a,b;;c", ",;");

			Assert.Equal(3U, st.CountTokens());
			// Counting twice gives the same result, so counting does not consume tokens.
			Assert.Equal(3U, st.CountTokens());
			Assert.Equal(new[] { "a", "b", "c" }, Tokens(st));
			Assert.Null(st.GetNextToken());
		}

		[Fact]
		public void SingleCharacterModeIncludesTokens()
		{
			// With the flag set each delimiter character is returned as its own token.
			Assert.Equal(new[] { "a", ",", ",", "b" }, Tokens(new StringTokenizer("a,,b", ",", true)));
		}

		[Fact]
		public void MultiCharacterModeSplitsOnTheWholeDelimiter()
		{
			// The "**" prefix makes "\r\n" one delimiter, so a lone "\r" stays in its token and
			// the trailing pair adds no empty token.
			StringTokenizer st = new StringTokenizer("GET / HTTP/1.1\r\nHost: a\rb\r\n\r\n", "**\r\n");

			Assert.Equal(2U, st.CountTokens());
			Assert.Equal(new[] { "GET / HTTP/1.1", "Host: a\rb" }, Tokens(st));
		}

		[Fact]
		public void MultiCharacterModeIncludesTokens()
		{
			Assert.Equal(new[] { "a", "\r\n", "\r\n", "b" }, Tokens(new StringTokenizer("a\r\n\r\nb", "**\r\n", true)));
		}
	}
}
