using System.Text;
using System.IO;

namespace ForeignMigratorCore
{
	#region Common types

	#region Common parser
	/// <summary>
	/// Text file parser 
	/// </summary>
	public class CommonParser : Parser
	{

		/// <summary>
		/// Create text parser from a string 
		/// </summary>
		public CommonParser(string Text) : base(Text) { }

		/// <summary>
		/// Create text parser from a BinaryReader
		/// </summary>
		/// <param name="reader">A source <see cref="BinaryReader"/></param>
		public CommonParser(BinaryReader reader) : base(reader) { }

		/// <summary>
		/// Create text parser from a string 
		/// </summary>
		/// <param name="Data">The data itself or file name</param>
		/// <param name="LoadFromFile">If true the Data is filename</param>
		public CommonParser(string Data, bool LoadFromFile) : base(Data, LoadFromFile) { }

		/// <summary>
		/// Create text parser from a string 
		/// </summary>
		/// <param name="Data">The data itself or file name</param>
		/// <param name="LoadFromFile">If true the Data is filename</param>
		/// <param name="Encoder">A preferable encoder</param>
		public CommonParser(string Data, bool LoadFromFile, Encoding Encoder) : base(Data, LoadFromFile, Encoder) { }

		/// <summary>
		/// Check the start of the quotation
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the beginning of the quatation</returns>
		protected override bool isOpenQuota(string data, int position) { return data[position] == '"' || data[position] == '\''; }

		/// <summary>
		/// Check the start of the multiline comment string
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the beginning of the multiline comment</returns>
		protected override bool isOpenMultilineComment(string data, int position) { return data.Length > position + 1 && data[position] == '/' && data[position + 1] == '*'; }

		/// <summary>
		/// Check the start of a line comment string
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the beginning of the line comment</returns>
		protected override bool isOpenLineComment(string data, int position)
		{
			if (data[position] == '#') return true;
			if (data.Length > position + 1 && data[position] == '/' && data[position + 1] == data[position]) return true;
			return false;
		}

		/// <summary>
		/// Check is the specified position is the word delimiter
		/// </summary>
		/// <param name="data">The line to search</param>
		/// <param name="position">The position to check</param>
		/// <returns>If <code>True</code> then the specified position is the word delimiter</returns>
		protected override bool isWordDelimiter(string data, int position)
		{
			if (base.isWordDelimiter(data, position)) return true;
			return false;
		}

		/// <summary>
		/// Check the end of the quotation
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="startposition">The start position of the quotation</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the end of the quatation</returns>
		protected override bool isCloseQuota(string data, int startposition, int position)
		{
			if (data[position] == data[startposition] && data[position - 1] != '\\') return true;
			return false;
		}

		/// <summary>
		/// Check the end of the multiline comment string
		/// </summary>
		/// <param name="data">The line of a data</param>
		/// <param name="startposition">The start position of the multiline comment</param>
		/// <param name="position">The position must be checked</param>
		/// <returns>If <code>True</code> then the position is the end of the multiline comment string</returns>
		protected override bool isCloseMultilineComment(string data, int startposition, int position) { return position > 1 && data[position - 1] == '*' && data[position] == '/'; }
	}
	#endregion
	#endregion
}
