/*
 * Keeps one shared SourceFile per distinct name and language, vendor and document guid triple.
 * GetSourceFile scans the static list in order and returns the first match; otherwise the private
 * constructor builds a new entry and registers it. Match compares two instances by reference
 * first, then by name and guids.
 */
using System;
using System.Collections;

namespace PERWAPI
{
	/// <summary>
	/// SourceFile holds the name and the language, vendor and document type guids of a source document.
	/// Instances are cached, so equal descriptions share one object.
	/// </summary>
	public class SourceFile
	{
		string name;
		Guid language;
		Guid vendor;
		Guid document;

		private SourceFile(
			string name,
			Guid lang,
			Guid vend,
			Guid docu
			)
		{
			this.name = name;
			this.language = lang;
			this.vendor = vend;
			this.document = docu;
			// Instances can only be created through GetSourceFile, so registering here puts every
			// instance in the shared list.
			sourceFiles.Add(this);
		}

		private bool GuidsMatch(
			Guid lang,
			Guid vend,
			Guid docu
			)
		{
			if (language != lang)
				return false;
			if (vendor != vend)
				return false;
			if (document != docu)
				return false;
			return true;
		}

		internal bool Match(
			SourceFile file
			)
		{
			if (file == null)
				return false;
			if (this == file)
				return true;
			if (this.name != file.name)
				return false;
			return GuidsMatch(file.language, file.vendor, file.document);
		}

		public static SourceFile GetSourceFile(
			string name,
			Guid lang,
			Guid vend,
			Guid docu)
		{
			for (int i = 0; i < sourceFiles.Count; i++)
			{
				SourceFile sourcef = (SourceFile)sourceFiles[i];
				if (sourcef.name == name && sourcef.GuidsMatch(lang, vend, docu))
					return sourcef;
			}
			return new SourceFile(name, lang, vend, docu);
		}

		static System.Collections.ArrayList sourceFiles = new System.Collections.ArrayList();
	}
}
