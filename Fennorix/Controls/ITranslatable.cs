/*
 * Contract for types that take a string-to-string translation dictionary through a single
 * Translate call.
 */
using System.Collections.Generic;

namespace Fennorix.Controls
{
	public interface ITranslatable
	{
		void Translate (IDictionary<string, string> translations);
	}
}
