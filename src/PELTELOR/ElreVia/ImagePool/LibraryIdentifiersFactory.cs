/*
 * Chooses the identifier set for standard library functions and announces when that choice
 * changes. CreateLibraryIdentifiers picks unprefixed names before a compiler version and
 * namespace-prefixed ones from it on. It compares the result with the previous one kept in a
 * static field and raises LibraryIdentifersChanged through a weak multicast delegate when they
 * differ. Both identifier classes override Equals so this comparison detects a real switch rather
 * than a new instance.
 */
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Static access to a <see cref="ILibraryIdentifiers"/> instance.
	/// </summary>
	public static class LibraryIdentifiersFactory
	{
		private static ILibraryIdentifiers s_lastIdentifiers;
		/// <summary>
		/// Returns <see cref="ILibraryIdentifiers"/> identifier 
		/// depending on current settings (do not cache it globally).
		/// </summary>
		public static ILibraryIdentifiers CreateLibraryIdentifiers(Core.Objects.IMetaObject mo)
		{
			ILibraryIdentifiers result;

			// for backward compatibility, do not change this logic
			if (!CompilerVersions.GE_V33_1_20)
			{
				result = new PublishSymbolsLibraryIdentifiers();
			}
			else
			{

				result = new NamespacePrefixedLibraryIdentifiers(NamespaceConstants.BitmapPoolPrefix);
			}
			// On the first call there is nothing to compare against, so the result is only
			// recorded and no event is raised.
			if (s_lastIdentifiers != null)
			{
				if (!result.Equals(s_lastIdentifiers))
				{
					// The new value is stored before raising, so a handler that calls
					// CreateLibraryIdentifiers again gets an equal result and does not trigger
					// another event.
					s_lastIdentifiers = result;
					RaiseLibraryIdentifersChanged();
				}
			}
			s_lastIdentifiers = result;

			return result;
		}

		private static PELTELOR.ElreVia.Utilities.WeakMulticastDelegate _ehLibraryIdentifiersChanged;

		public static event EventHandler LibraryIdentifersChanged
		{
			add
			{
				_ehLibraryIdentifiersChanged = PELTELOR.ElreVia.Utilities.WeakMulticastDelegate.CombineUnique(
					_ehLibraryIdentifiersChanged, value);
			}
			remove
			{
				_ehLibraryIdentifiersChanged = PELTELOR.ElreVia.Utilities.WeakMulticastDelegate.Remove(
					_ehLibraryIdentifiersChanged, value);
			}
		}

		private static void RaiseLibraryIdentifersChanged()
		{
			if (_ehLibraryIdentifiersChanged != null)
			{
				_ehLibraryIdentifiersChanged.Invoke(null, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Library identifiers without namespace prefix.
	/// </summary>
	class PublishSymbolsLibraryIdentifiers : ILibraryIdentifiers
	{
		public string StandardConcat
		{
			get { return "CONCAT"; }
		}
		public string StandardLen
		{
			get { return "LEN"; }
		}

		/// <summary>
		/// The class has no state, so any two instances count as equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is PublishSymbolsLibraryIdentifiers))
				return false;
			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

	}

	/// <summary>
	/// Library identifiers prefixed with a namespace.
	/// </summary>
	class NamespacePrefixedLibraryIdentifiers : ILibraryIdentifiers
	{
		public NamespacePrefixedLibraryIdentifiers(string stDefaultPrefix)
		{
			if (stDefaultPrefix == null)
				throw new ArgumentNullException("stDefaultPrefix");
			// A prefix of " Lib " becomes "Lib." with namespace "Lib". An empty or all-blank
			// prefix leaves the string empty, and Substring then throws
			// ArgumentOutOfRangeException.
			_stPrefix = GetNamespaceAndPrefix(stDefaultPrefix, out _stDefaultNamespace);
		}
		ILibraryIdentifiers _base = new PublishSymbolsLibraryIdentifiers();

		private string _stPrefix;
		private string _stDefaultNamespace;

		private static string GetNamespaceAndPrefix(string stOrg, out string stNamespace)
		{
			System.Diagnostics.Debug.Assert(stOrg != null);
			string result = stOrg.Trim();
			if (result.Length != 0 && !result.EndsWith("."))
				result += ".";
			stNamespace = result.Substring(0, result.Length - 1);
			return result;
		}

		/// <summary>
		/// With prefix "Lib." this yields "Lib.CONCAT"; StandardLen works the same way.
		/// </summary>
		public string StandardConcat
		{
			get { return _stPrefix + _base.StandardConcat; }
		}

		public string StandardLen
		{
			get { return _stPrefix + _base.StandardLen; }
		}

		public override bool Equals(object obj)
		{
			NamespacePrefixedLibraryIdentifiers stp = obj as NamespacePrefixedLibraryIdentifiers;
			if (stp == null)
				return false;
			// Instances are equal when their prefixes match ordinally, ignoring case.
			return string.Compare(_stPrefix, stp._stPrefix, StringComparison.OrdinalIgnoreCase) == 0;
		}

		public override int GetHashCode()
		{
			// Upper-casing keeps the hash consistent with the case-insensitive Equals.
			return _stPrefix.ToUpperInvariant().GetHashCode();
		}
	}
}
