/*
 * Declares three ImagePoolObject variants that add no members of their own and differ only in the
 * marker interfaces they implement (IHiddenObject, ITransientObject or both), each with its own
 * type guid and storage version.
 */
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using System.Resources;
using System.Windows.Forms;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.ApplicationObject;

namespace PELTELOR.ElreVia.ImagePool
{
	[TypeGuid("{BDA951CA-9C26-43b7-99BF-D5655B031698}")]
	[StorageVersion("3.4.4.0")]
	public class HiddenImagePoolObject : ImagePoolObject, IHiddenObject
	{
		public HiddenImagePoolObject()
		{
		}
	}

	[TypeGuid("{20FF0B79-CD04-4912-A8DF-ED8C8ACEEBCD}")]
	[StorageVersion("3.4.4.0")]
	public class TransientImagePoolObject : ImagePoolObject, ITransientObject
	{
		public TransientImagePoolObject()
		{
		}
	}

	/// <summary>
	/// Carries both markers, so ImagePoolObjectFactory.ObjectCreated skips the library load for it,
	/// as it does for the other two classes.
	/// </summary>
	[TypeGuid("{8E687A04-7CA7-42d3-BE06-FCBDA676C5EF}")]
	[StorageVersion("3.4.4.0")]
	public class HiddenTransientImagePoolObject : ImagePoolObject, IHiddenObject, ITransientObject
	{
		public HiddenTransientImagePoolObject()
		{
		}
	}
}
