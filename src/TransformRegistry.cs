/*
 * Builds, once, a table of text transforms keyed by language id. The built-in transform swaps
 * Latin capitals and digits for look-alike Cyrillic letters. After it comes one transform for each
 * *.tsc file in the application folder that yields at least one replacement pair. GetNames returns
 * display names in registration order, and a lookup by an unregistered id returns null. Each
 * transform splits text into whitespace-separated words, rewrites each word by left-to-right
 * replacement and may then fix sentence capitals; the built-in one first checks whether the whole
 * text qualifies.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

internal partial class TransformRegistry
{
	static Hashtable Conversions;
	static string[] Languages;

	static TransformRegistry()
	{
        string[] filesToLoad = Directory.GetFiles(AppResources.AppPath, "*.tsc");

		ArrayList abbreviationList = new ArrayList();
		ArrayList names = new ArrayList();
        ArrayList replacementList = new ArrayList();

        Conversions = new Hashtable();

        //built-in transform comes first
		TextTransform conv = new WordCaseTransform();
		names.Add(conv.GetDisplayName());
		// Hashtable.Add throws on a duplicate id, so any two transforms whose display names map to
		// the same id would make the type initializer fail.
		Conversions.Add(conv.GetId(), conv);

		for (int i = 0; i < filesToLoad.Length; i++)
		{
			StreamReader stream = new StreamReader(filesToLoad[i]);
			try
			{
				// A continue inside this try still runs the finally block, so empty and skipped
				// files are closed too.
				if (stream.Peek() == -1)
					continue;

				string currentLanguage = null;
				string variant = null;
				string s;

				//Get Language name...
				if (stream.Peek() == ';')
				{
					s = stream.ReadLine();
					s = s.Substring(1);
					s = s.Trim();
					currentLanguage = s;

					// A file holding only the name line yields no transform.
					if (stream.Peek() == -1)
						continue;

					//Get Language Description...
					// Only a second line starting with ';' is the description; any other line is
					// left for the pair loop below.
					if (stream.Peek() == ';')
					{
						s = stream.ReadLine();
						s = s.Substring(1);
						s = s.Trim();
						variant = s;
					}
				}

				// The lists are shared across files and cleared here, so pairs never carry over
				// from one file to the next.
				abbreviationList.Clear(); //clear structures for the string replacements.
				replacementList.Clear();

				while (stream.Peek() != -1) //till file is complete
				{
					s = stream.ReadLine(); //read single line

					if (s.StartsWith(";")) //skip comments
						continue;

                    //get string to replace and new string
					if (s.Length >= 3) 
					{
						int index = s.IndexOf(@"=");
						// Only the first '=' splits the line: "ab=cd=e" gives "ab" and "cd=e";
						// lines with '=' first, last or absent are dropped.
						if (index >= 1 && index != s.Length - 1) {
						   abbreviationList.Add(s.Substring(0, index));
						   replacementList.Add(s.Substring(index + 1)); 
						}
					}
				} //inner while

				if (abbreviationList.Count != 0)
				{
					// Without a ';' name line, the file name without its extension becomes the
					// name.
					if (currentLanguage == null)
						currentLanguage = Path.GetFileNameWithoutExtension(filesToLoad[i]);

					conv = new TextTransform(currentLanguage, variant, (string[])abbreviationList.ToArray(typeof(string)), (string[])replacementList.ToArray(typeof(string)));
					names.Add(conv.GetDisplayName());
					Conversions.Add(conv.GetId(), conv); //add element to hash table.
				}
			}
			finally 
			{
				stream.Close();
			}
		} //outer loop
        
        // The built-in transform is added first, so its name is at index 0, followed by the files
        // in the order they were read.
        Languages = (string[])names.ToArray(typeof(string));
	}

    public static string[] GetNames()
    {
        return Languages;
	}

	public static TextTransform GetTransformById(int ID)
	{
		// An unregistered id gives a null from the Hashtable, so the result is null.
		return (TextTransform)Conversions[ID];
	}

	public static TextTransform GetTransformByName(string name)
	{
		// This finds a transform only if GetLanguageID maps name to the id made at registration,
		// which came from the display name, variant included.
		return (TextTransform)Conversions[AppResources.GetLanguageID(name)];
	}

	public static bool ContainsId(int ID)
	{
		return Conversions.ContainsKey(ID);
	}

	public partial class TextTransform
	{
		int LanguageID;
		protected string[] abbreviations;
		protected string[] replacements;
		protected string name;
		protected string variant;

		protected static string[] urlPrefixes = {
												   "http://",
												   "www.",
												   "wap.",
												   "mailto:",												   
											   };
		/// <summary>
		/// One builder is shared by every call on this instance and cleared at the start of Apply,
		/// so calls on one instance must not overlap.
		/// </summary>
		protected System.Text.StringBuilder output;

		public TextTransform(string Name, string Variant, string[] Abbreviations, string[] Replacements)
		{
			name = Name;
			variant = Variant;
			abbreviations = Abbreviations;
			replacements = Replacements;
			output = new System.Text.StringBuilder();
			LanguageID = AppResources.GetLanguageID(GetDisplayName());
		}

		public string GetDisplayName()
		{
			if (variant == null)
				return name;
			else
				return name + " (" + variant + ")";
		}

		public int GetId()
		{
			return LanguageID;
		}

		public virtual string Apply(string InputText)
		{
			char[] input = InputText.ToCharArray();
			int wordEnd = 0;
			int wordStart = 0;

			output.Length = 0;

			// For "hi  there", the first word is "hi " (with one space carried), the next pass
			// copies the remaining space, and the last word is "there".
			while (wordStart < input.Length)
			{
				//skip whitespace
				while (wordStart < input.Length && char.IsWhiteSpace(input[wordStart]))
					wordStart++;

				//copy the skipped whitespace
				if (wordStart - wordEnd > 0)
					output.Append(InputText.ToCharArray(wordEnd, wordStart - wordEnd));

				//find the end of the word
				wordEnd = wordStart;
				while (wordEnd < input.Length && !char.IsWhiteSpace(input[wordEnd]))
					wordEnd++;

				//...and take one following space with it
				if (wordEnd < input.Length && input[wordEnd] == ' ')
					wordEnd++;

				// Only a plain space is carried with the word; tabs and newlines stay outside
				// words and are copied unchanged.
				AppendConverted(InputText.Substring(wordStart, wordEnd - wordStart));
				wordStart = wordEnd;
			}

			InputText = output.ToString();

			// Sentence capitals are fixed only when AppSettings.GetBool returns true for this key.
			if (AppSettings.GetBool(-1536171420))
				InputText = CapitalizeSentences(InputText);	

			return InputText;
		}

		public virtual string Postprocess(string InputText)
		{
			return InputText;
		}

		public virtual string CapitalizeSentences(string InputText)
		{
			char[] input = InputText.ToCharArray();

			bool PreviousPeriod, PreviousWasCapital;
			PreviousPeriod = PreviousWasCapital = false;
				
			// A '.' alone does not start a new sentence; only whitespace after it clears the
			// capital flag, so in "3.5" or "e.g" the letters stay in the same sentence.
			for (int i = 0; i < InputText.Length; i++)
			{
				if (input[i] == '.')
				{
					PreviousPeriod = true;
				}
				else if (input[i] == '?' || input[i] == '!' || input[i] == '\n')
				{
					PreviousPeriod = true;
					PreviousWasCapital = false;
				}
				else if (char.IsWhiteSpace(input[i]))
				{
					if (PreviousPeriod)
						PreviousWasCapital = false;
				}
				else if (char.IsLetterOrDigit(input[i]))
				{
					PreviousPeriod = false;
					if (PreviousWasCapital)
					{
						input[i] = char.ToLower(input[i]);
					}
					else
					{
						// The first letter or digit of each sentence is uppercased and every later
						// one is lowercased: "hELLO. wORLD" becomes "Hello. World".
						input[i] = char.ToUpper(input[i]);
						PreviousWasCapital = true;
					}
				}
			} //outer for

			return new string(input);
		}


		private void AppendConverted(string InputText)
		{
			CultureInfo TextCulture = CultureInfo.CurrentCulture;
			string abbreviation;

			// The word is converted when it has a letter, or is one non-digit character or '9', and
			// does not start with a link prefix.
			if (IsConvertible(InputText) && HasNoUrlPrefix(InputText))
			{
				int index = 0;
				while (index < InputText.Length)
				{
					int tempIndex;
					// The first abbreviation in list order that matches at index wins, not the
					// longest, so file order decides overlapping pairs.
					for (tempIndex = 0; tempIndex < abbreviations.Length; tempIndex++)
					{
						abbreviation = abbreviations[tempIndex];
						//find matching text...(search is case insensitive)
						if (String.Compare(InputText, index, abbreviation, 0, abbreviation.Length, true, TextCulture) == 0)
						{
							string replacement = replacements[tempIndex];

							// Case follows only the first matched character: with the pair
							// "u=you", "U" gives "YOU" and "u" gives "you".
							if (char.IsUpper(InputText[index]))
							{
								replacement = replacement.ToUpper();
							}
							else
							{
								replacement = replacement.ToLower();
							}

							output.Append(replacement);
							index += abbreviation.Length;
							break;
						}
					}

					//no text matched, copy the character as it is
					if (tempIndex >= abbreviations.Length)
					{
						output.Append(InputText[index]);
						index++;
					}
				}
			}
			else
			{
				output.Append(InputText);
			}				
		}


		protected bool IsConvertible(string InputText)
		{
			int letters = 0;

			// A one-character word, with or without its carried space, converts if it is '9' or
			// not a digit; longer words need at least one letter, so "123" stays as is but "a1"
			// converts.
			if (InputText.Length == 1 || (InputText.Length == 2 && InputText[1] == ' '))
			{
				if (System.Char.IsDigit(InputText[0]))
					return InputText[0] == '9';

				return true;
			}

			for (int i = 0; i < InputText.Length; i++)
			{
				char inputchar = InputText[i];
				if (char.IsLetter(inputchar))
				{
					letters ++;
				}
			}				

			return letters>0;
		}


		protected bool HasNoUrlPrefix(string InputText)
		{	
			for (int i = 0; i < urlPrefixes.Length; i++)
			{
				if (String.Compare(InputText,  0, urlPrefixes[i], 0, urlPrefixes[i].Length, true) == 0)
					return false;
			}

			return true;
		}
	}

	private partial class WordCaseTransform : TextTransform
	{
		// Upper-case Latin letters and digits that look like Cyrillic capitals.
		public WordCaseTransform() : base("Латиница как кириллица", null,
			new string[] { "A", "B", "C", "E", "H", "K", "M", "O", "P", "T", "X", "Y", "3", "4", "6", "0" },
			new string[] { "А", "В", "С", "Е", "Н", "К", "М", "О", "Р", "Т", "Х", "У", "З", "Ч", "Б", "О" })
		{
		}

		public override string Apply(string InputText)
		{
			// Whole-text check: text that fails is returned unchanged and the builder is not
			// touched.
			if (!ShouldConvert(InputText))
				return InputText;

			char[] input = InputText.ToCharArray();
			int wordEnd = 0;
			int wordStart = 0;
									
			output.Length = 0;

			while (wordStart < input.Length)
			{
				//skip whitespace
				while (wordStart < input.Length && char.IsWhiteSpace(input[wordStart]))
					wordStart++;

				//copy the skipped whitespace
				if (wordStart - wordEnd > 0)
					output.Append(InputText.ToCharArray(wordEnd, wordStart - wordEnd));

				//find the end of the word
				wordEnd = wordStart;
				while (wordEnd < input.Length && !char.IsWhiteSpace(input[wordEnd]))
					wordEnd++;

				AppendReplaced(InputText.Substring(wordStart, wordEnd - wordStart));
				// The whitespace after the word, trailing whitespace included, is copied by the
				// next pass.
				wordStart = wordEnd;
			}

			InputText = output.ToString();

			if (AppSettings.GetBool(-1536171420))
				InputText = CapitalizeSentences(InputText);	

			return InputText;
		}

		public override string Postprocess(string InputText)
		{
			return InputText;
		}
		
		private void AppendReplaced(string InputText)
		{
			CultureInfo TextCulture = CultureInfo.CurrentCulture;
			string abbreviation;

			// A lone "0" or "3" fails IsConvertible, since among single digits only '9' passes, so
			// it stays as typed.
			if (IsConvertible(InputText) && HasNoUrlPrefix(InputText))
			{ 	
				int index = 0;
				while (index < InputText.Length)
				{
					int tempIndex;
					for (tempIndex = 0; tempIndex < abbreviations.Length; tempIndex++)
					{
						abbreviation = abbreviations[tempIndex];

						// Matching is case-sensitive, so only the listed capitals and digits
						// change, and the replacement is appended exactly as listed.
						if (String.Compare(InputText, index, abbreviation, 0, abbreviation.Length, false, TextCulture) == 0)
						{
							output.Append(replacements[tempIndex]);
							index += abbreviation.Length;
							break;
						}
					}

					if (tempIndex >= abbreviations.Length)
					{
						output.Append(InputText[index]);
						index++;
					}
				}
			}
			else
			{
				output.Append(InputText);
			}				
        
		}

		private bool ShouldConvert(string InputText)
		{
			int UpperLetters = 0;
			int KnownLetters = 0;

			for (int i = 0; i < InputText.Length; i++)
			{
				char inputchar = InputText[i];
				if (char.IsUpper(inputchar) || char.IsDigit(inputchar))
				{
					UpperLetters++;
				}

				if (char.IsLetterOrDigit(inputchar))
				{
					// Counts characters that are themselves one-character abbreviations, so
					// lowercase letters never count.
					if (Array.IndexOf(abbreviations, inputchar.ToString()) != -1)
					{
						KnownLetters++;
					}
				}
			}

			// "TAXI" has 4/4 capitals and 3/4 known characters (0.75 > 0.62), so it converts; an
			// empty string gives 0/0, which is NaN, so the test is false and the text is left
			// unchanged.
			if (((float) UpperLetters) / InputText.Length > 0.64)
			{
				return ((float) KnownLetters) / InputText.Length > 0.62;
			}
			else
				return false;
		}
	}
	
}
