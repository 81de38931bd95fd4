using System;
using System.Text;
using System.IO;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Text file parser 
	/// </summary>
	public class Parser : IDisposable
	{
		private BinaryReader m_reader;

		private string m_buffer;
		private int m_position;
		private bool m_noemptystring = true;
		private bool m_nocommentstrings = true;

		/// <summary>
		/// Create text parser from a BinaryReader
		/// </summary>
		/// <param name="reader">A source <see cref="BinaryReader"/></param>
		public Parser(BinaryReader reader)
		{
			setReader(reader);
		}

		/// <summary>
		/// Create text parser from a string 
		/// </summary>
		/// <param name="Data">The data itself or file name</param>
		/// <param name="LoadFromFile">If true the Data is filename</param>
		/// <param name="Encoder">A preferable encoder</param>
		public Parser(string Data, bool LoadFromFile, Encoding Encoder)
		{
			if (Encoder == null) Encoder = Encoding.UTF8;
			Stream inputStream;
			if (LoadFromFile)
				inputStream = new FileStream(Data, FileMode.Open, FileAccess.Read, FileShare.Read);
			else
				inputStream = new MemoryStream(Encoder.GetBytes(Data));
			setReader(new BinaryReader(inputStream, Encoder));
		}
		/// <summary>
		/// Create text parser from a string 
		/// </summary>
		/// <param name="Data">The data itself or file name</param>
		public Parser(string Data) : this(Data, false, null) { }

		/// <summary>
		/// Create text parser from a string 
		/// </summary>
		/// <param name="Data">The data itself or file name</param>
		/// <param name="LoadFromFile">If true the Data is filename</param>
		public Parser(string Data, bool LoadFromFile) : this(Data, LoadFromFile, null) { }

		/// <summary>
		/// Set source file and reset parser
		/// </summary>
		/// <param name="reader"></param>
		private void setReader(BinaryReader reader)
		{
			if (reader == null) throw new ArgumentNullException("reader");
			m_reader = reader;
			doInit();
		}

		/// <summary>
		/// Do something when initialized
		/// </summary>
		protected virtual void doInit()
		{
		}

		/// <summary>
		/// Return one word and place pointer to the next one
		/// </summary>
		/// <returns>One next text word and place pointer on the next</returns>
		public string NextWord() { return readNextWord(false); }

		/// <summary>
		/// Return one word.
		/// </summary>
		/// <param name="Peek">If true then doesn't move place pointer</param>
		/// <returns>One next text word</returns>
		public string GetNextWord(bool Peek) { return readNextWord(Peek); }

		/// <summary>
		/// Read to specified word
		/// </summary>
		/// <param name="Word">Word to find</param>
		/// <returns>True if found</returns>
		public bool ReadToWord(string Word)
		{
			if (Word == null) throw new ArgumentNullException("Word");
			string w;
			while ((w = this.NextWord()) != null)
				if (string.Compare(Word, w, true) == 0)
					return true;
			return false;
		}

		/// <summary>
		/// Read to one of a specified words
		/// </summary>
		/// <param name="Words">Words to find</param>
		/// <returns>The first found one</returns>
		public string ReadToWords(string[] Words)
		{
			if (Words == null) throw new ArgumentNullException("Words");
			if (Words.Length == 0) throw new ArgumentException("Words");
			string w;
			while ((w = this.NextWord()) != null)
				foreach (string ws in Words)
					if (string.Compare(ws, w, true) == 0)
						return ws;
			return null;
		}

		/// <summary>
		/// <code>true</code> - skip empty strings
		/// </summary>
		public bool NoEmptyStirng
		{
			get { return m_noemptystring; }
			set { m_noemptystring = value; }
		}

		/// <summary>
		/// <code>true</code> - skip comments strings
		/// </summary>
		public bool NoCommentStrings
		{
			get { return m_nocommentstrings; }
			set { m_nocommentstrings = value; }
		}

		/// <summary>
		/// Return the next word
		/// </summary>
		/// <param name="Peek">If true then don't change parcer position</param>
		/// <returns>The next word</returns>
		protected string readNextWord(bool Peek)
		{
			resetbuffer();
			int p = m_position;
			int start = p;
			int startQ = 0;
			ParserState state = ParserState.None;
			string result;
			while (nextChar(p))
			{
				if (state == ParserState.Delimiter || state == ParserState.EndOfWord) break;
				switch (state)
				{
					case ParserState.QuotaString:
						if (isCloseQuota(m_buffer, startQ, p))
							state = ParserState.EndOfWord;
						break;
					case ParserState.LineComment:
						if (m_buffer[p] == '\n')
							state = ParserState.Delimiter;
						break;
					case ParserState.MultiLineComment:
						if (isCloseMultilineComment(m_buffer, startQ, p))
							state = ParserState.EndOfWord;
						break;
					case ParserState.None:
						if (isOpenQuota(m_buffer, p))
						{
							state = ParserState.QuotaString;
							startQ = p;
						}
						else if (isOpenMultilineComment(m_buffer, p))
						{
							state = ParserState.MultiLineComment;
							startQ = p;
						}
						else if (isOpenLineComment(m_buffer, p))
							state = ParserState.LineComment;
						else if (isWordDelimiter(m_buffer, p)) // Normal work
							state = ParserState.Delimiter;
						break;
				}
				if (state != ParserState.Delimiter || p == start)
					p++;
			}
			result = null;
			if (p != start && m_buffer != null)
			{
				result = m_buffer.Substring(start, p - start);
				if (NoEmptyStirng)
				{
					result = result.Trim();
					if (result == String.Empty)
						return nextString(p, Peek);
				}
				if (NoCommentStrings)
					if (isOpenLineComment(result, 0) || isOpenMultilineComment(result, 0))
						return nextString(p, Peek);
			}
			if (!Peek)
				m_position = p;
			return result;
		}

		/// <summary>
		/// Read the next string if the string is empty
		/// </summary>
		/// <param name="pos"></param>
		/// <param name="Peek"></param>
		/// <returns></returns>
		private string nextString(int pos, bool Peek)
		{
			object scontext = null;
			if (Peek) scontext = SaveContext();
			m_position = pos;
			try
			{
				return readNextWord(Peek);
			}
			finally
			{
				if (scontext != null)
					RestoreContext(scontext);
			}
		}

		/// <summary>
		/// Select next one line from the file
		/// </summary>
		/// <param name="pos">position from the word start to end of line</param>
		/// <returns>`True` if the next line read otherwise `False`</returns>
		private bool nextChar(int pos)
		{
			if (m_buffer != null && pos < m_buffer.Length)
				return true;
			string d = readLine();
			if (d == null)
				return false;
			if (d == string.Empty)
				d = "\n";
			if (m_buffer == null)
				m_buffer = d;
			else
			{
				m_buffer += "\n";
				m_buffer += d;
			}
			return true;
		}


		/// <summary>
		/// If the position != 0 then devide the old buffer or ReadLine a new buffer
		/// </summary>
		private void resetbuffer()
		{
			if (m_position != 0 || m_buffer == null)
			{
				if (m_buffer != null)
				{
					if (m_buffer.Length > m_position)
						m_buffer = m_buffer.Substring(m_position);
					else
						m_buffer = readLine();
				}
				else
					m_buffer = readLine();
				m_position = 0;
			}
		}

		/// <summary>
		/// Raw read a one line from source file
		/// </summary>
		/// <returns></returns>
		private string readLine()
		{
			StringBuilder sb = new StringBuilder(1024);
			int ci;
			while ((ci = m_reader.Read()) != -1)
			{
				char c = (char)ci;
				if ((c == '\n') && sb.Length > 0) break;
				switch (c)
				{
					case '\n':
						break;
					case '\r':
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			if (sb.Length == 0)
				return null;
			return sb.ToString();
		}

		/// <summary>
		/// Save the parser context to get back later
		/// </summary>
		/// <returns></returns>
		public object SaveContext()
		{
			ParserContext pc = new ParserContext();
			pc.Buffer = m_buffer;
			pc.Position = m_position;
			pc.StreamPosition = m_reader.BaseStream.Position;
			return pc;
		}

		/// <summary>
		/// Restore context
		/// </summary>
		/// <param name="SavedContext">Object as returned by SaveContext</param>
		public void RestoreContext(object SavedContext)
		{
			if (SavedContext == null) throw new System.ArgumentNullException("SavedContext");
			ParserContext pc = SavedContext as ParserContext;
			if (pc == null) throw new InvalidCastException("Invalid type of SavedContext");
			m_reader.BaseStream.Position = pc.StreamPosition;
			m_buffer = pc.Buffer;
			m_position = pc.Position;
		}


		/// <summary>
		/// Check the start of the quotation
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the beginning of the quatation</returns>
		protected virtual bool isOpenQuota(string data, int position) { return data[position] == '"' || data[position] == '\''; }
		/// <summary>
		/// Check the start of the multiline comment string
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the beginning of the multiline comment</returns>
		protected virtual bool isOpenMultilineComment(string data, int position) { return false; }
		/// <summary>
		/// Check the start of a line comment string
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the beginning of the line comment</returns>
		protected virtual bool isOpenLineComment(string data, int position) { return false; }

		/// <summary>
		/// Check is the specified position is the word delimiter
		/// </summary>
		/// <param name="data">The line to search</param>
		/// <param name="position">The position to check</param>
		/// <returns>If <code>True</code> then the specified position is the word delimiter</returns>
		protected virtual bool isWordDelimiter(string data, int position)
		{
			return char.IsWhiteSpace(data, position) ||
			       char.IsSeparator(data, position) ||
			       char.IsPunctuation(data, position);
		}

		/// <summary>
		/// Check the end of the quotation
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="startposition">The start position of the quotation</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the end of the quatation</returns>
		protected virtual bool isCloseQuota(string data, int startposition, int position) { return data[position] == data[startposition]; }
		/// <summary>
		/// Check the end of the multiline comment string
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="startposition">The start position of the multiline comment</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the end of the multiline comment string</returns>
		protected virtual bool isCloseMultilineComment(string data, int startposition, int position) { throw new System.InvalidOperationException(); }

		/// <summary>
		/// Remove `"` or `'` symbols from begin and end
		/// </summary>
		/// <param name="Text"></param>
		/// <returns></returns>
		static public string UnQuoteString(string Text)
		{
			if (Text == null) return null;
			Text = Text.Trim();
			if (Text.StartsWith("\"") && Text.EndsWith("\"")) return Text.Substring(1, Text.Length - 2);
			if (Text.StartsWith("'") && Text.EndsWith("'")) return Text.Substring(1, Text.Length - 2);
			return Text;
		}


		/// <summary>
		/// Close the source and free resources
		/// </summary>
		public void Close()
		{
			if (m_reader != null)
				m_reader.Close();
		}

		/// <summary>
		/// Close file object
		/// </summary>
		public void Dispose()
		{
			Close();
		}

		private class ParserContext
		{
			internal string Buffer;
			internal int Position;
			internal long StreamPosition;
		}

		enum ParserState
		{
			None,
			LineComment,
			MultiLineComment,
			QuotaString,
			Delimiter, // The word is empty, so just return delimiter
			EndOfWord,
		}
	}
}
