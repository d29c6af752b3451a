/*
 * Non-persistent license holder that decodes a license name and a hyphen-separated code into a
 * user count, an optional expiry date and module flags. GetBaseLhc validates the first two
 * segments and returns a new Lhc with the name, code, date and users, or null when a check fails.
 * CheckLicenseCode then maps the remaining segments onto bool properties by LicMod index. The
 * factor parsed in GetBaseLhc is kept in this instance's _factor and read back through GetFactor,
 * so GetBaseLhc must run first.
 */
using System.Reflection;
using System.Text;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using Elledex.Module.Attributes;
using Microsoft.VisualBasic;

namespace Elledex.Module.BusinessObjects.Config;

[DomainComponent]
[ImageName("Security_Key")]
public class Lhc : NonPersistentBaseObject
{
	private int _factor;

	private DateTime? _licenseDate;

	private int _users;

	private string _licenseCode;

	private string _licenseName;

	private const int uf = 1553;

	private const int us1 = 83;

	private const int us2 = 1991;

	public Lhc()
	{
		Oid = Guid.NewGuid();
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	[FieldSize(200)]
	[XafDisplayName("Lizenz Name")]
	[ImmediatePostData]
	[DetailViewLayout(LayoutColumnPosition.Left, "Lizenz", LayoutGroupType.SimpleEditorsGroup, 0)]
	[ModelDefault("AllowEdit", "False")]
	public string LicenseName
	{
		get
		{
			return _licenseName;
		}
		set
		{
			SetPropertyValue(ref _licenseName, value, "LicenseName");
		}
	}

	[FieldSize(200)]
	[XafDisplayName("Lizenzcode")]
	[ImmediatePostData]
	[DetailViewLayout(LayoutColumnPosition.Left, "Lizenz", LayoutGroupType.SimpleEditorsGroup, 0)]
	[ModelDefault("AllowEdit", "False")]
	public string LicenseCode
	{
		get
		{
			return _licenseCode;
		}
		set
		{
			SetPropertyValue(ref _licenseCode, value, "LicenseCode");
		}
	}

	[XafDisplayName("Lizenz User")]
	[ImmediatePostData]
	[DetailViewLayout(LayoutColumnPosition.Left, "Lizenz", LayoutGroupType.SimpleEditorsGroup, 0)]
	public int Users
	{
		get
		{
			return _users;
		}
		private set
		{
            SetPropertyValue(ref _users, value, "Users");
		}
	}

	[XafDisplayName("Gültig bis")]
	[ImmediatePostData]
	[DetailViewLayout(LayoutColumnPosition.Left, "Lizenz", LayoutGroupType.SimpleEditorsGroup, 0)]
	public DateTime? LicenseDate
	{
		get
		{
			return _licenseDate;
		}
		private set
		{
            SetPropertyValue(ref _licenseDate, value, "LicenseDate");
		}
	}

	[LicMod(2, 9929)]
	[DetailViewLayout(LayoutColumnPosition.Left, "Module", LayoutGroupType.SimpleEditorsGroup, 1)]
	public bool ModulTime { get; private set; }

	[LicMod(3, 9941)]
	[DetailViewLayout(LayoutColumnPosition.Right, "Module", LayoutGroupType.SimpleEditorsGroup, 1)]
	public bool ModulImport { get; private set; }

	[LicMod(4, 9973)]
	[DetailViewLayout(LayoutColumnPosition.Right, "Module", LayoutGroupType.SimpleEditorsGroup, 1)]
	public bool ModulSearch { get; private set; }

	[LicMod(5, 9907)]
	[DetailViewLayout(LayoutColumnPosition.Left, "Module", LayoutGroupType.SimpleEditorsGroup, 1)]
	public bool ModulPhone { get; private set; }

	[LicMod(6, 9887)]
	[DetailViewLayout(LayoutColumnPosition.Left, "Module", LayoutGroupType.SimpleEditorsGroup, 1)]
	public bool ModulResources { get; private set; }

	[LicMod(7, 9901)]
	[DetailViewLayout(LayoutColumnPosition.Right, "Module", LayoutGroupType.SimpleEditorsGroup, 1)]
	public bool ModulSharepoint { get; private set; }

	protected virtual int CreateFactor()
	{
		// Random.Next excludes its upper bound, so the factor is 1 to 99 and fits the two-digit
		// suffix that GetBaseLhc reads back.
		_factor = Random.Shared.Next(1, 100);
		return _factor;
	}

	protected int GetFactor()
	{
		return _factor;
	}

	protected virtual int GetRandom()
	{
		return Random.Shared.Next(1023, 9999);
	}

	private long GetFactorLizenzName()
	{
		// Sums the name's character codes, e.g. "AB" gives 65 + 66 = 131; changing the name
		// changes every decoded value.
		return LicenseName.IfEmpty("").Select((char x) => Strings.Asc(x), true).Sum();
	}

	private Lhc GetBaseLhc()
	{
		bool flag = LicenseName.IsNotEmptyOrWhiteSpace() && LicenseCode.IsNotEmptyOrWhiteSpace();
		int num = 0;
		if (!flag)
		{
			return null;
		}
		string[] array = LicenseCode.Split("-");
		// The last two characters of segment one are the factor, so that segment needs at least
		// two characters or Substring throws.
		_factor = int.Parse(array[0].Substring(array[0].Length - 2));
		DateTime? licenseDate = null;
		int num2;
		double num3;
		if (array[0].Length > 10)
		{
			// A longer first segment also carries a date: the digits before the factor suffix,
			// plus an offset scaled by the factor, are read as a DateTime binary value.
			long num4 = long.Parse(array[0].Substring(0, array[0].Length - _factor.ToString().Length));
			num4 += 2406782406782406L * _factor;
			try
			{
				licenseDate = DateTime.FromBinary(num4);
				// A date outside 2000 to 2050 rejects the whole license, while a conversion
				// failure is swallowed and leaves the date null.
				if (licenseDate.HasValue && !licenseDate.Value.Year.IsBetween(2000, 2050))
				{
					licenseDate = null;
					return null;
				}
			}
			catch
			{
			}
		}
		// Segment two, divided by the name sum and the factor and reduced by a fixed base, must be
		// an exact multiple of the fixed step for the quotient to become the user count.
		double num5 = double.Parse(array[1]) / (double)GetFactorLizenzName() / (double)_factor;
		num2 = 130890;
		num3 = (num5 - (double)num2) / 1553.0;
		if (num3 % 1.0 == 0.0)
		{
			num = (int)num3;
		}
		// A non-integer quotient leaves num at zero, so it fails this 1 to 1000 range check.
		if (!num.IsBetween(1, 1000))
		{
			return null;
		}
		return new Lhc
		{
			LicenseCode = LicenseCode,
			LicenseName = LicenseName,
			LicenseDate = licenseDate,
			Users = num
		};
	}

	internal Lhc CheckLicenseCode()
	{
		Lhc baseLhc = GetBaseLhc();
		// Null means the name or code is blank, or validation failed.
		if (baseLhc.IsNull())
		{
			return null;
		}
		string[] array = baseLhc.LicenseCode.Split("-");
		int factor = GetFactor();
		PropertyInfo[] array2 = baseLhc.GetLicModPropertyInfos().ToArray();
		// Segments from index 2 on map to a property's LicMod Index, e.g. segment 4 to
		// ModulSearch; segments that do not parse are skipped.
		for (int i = 2; i <= array.Length - 1; i++)
		{
			long result = 0L;
			if (!long.TryParse(array[i], out result))
			{
				continue;
			}
			// Divides by the factor that GetBaseLhc just stored; a zero factor yields a
			// non-integer quotient there, so that path has already returned null.
			long num = result / factor;
			PropertyInfo propertyInfo = array2.FirstOrDefault(delegate(PropertyInfo x)
			{
				LicModAttribute customAttribute = x.GetCustomAttribute<LicModAttribute>();
				if (customAttribute == null)
				{
					return false;
				}
				return customAttribute.Index == i;
			});
			if (!(propertyInfo == null))
			{
				long? num2 = propertyInfo.GetCustomAttribute<LicModAttribute>()?.ModFactor;
				if (num2.HasValue && (num2 >= 1) && propertyInfo.PropertyType == typeof(bool))
				{
					// A flag is set when the quotient equals ModFactor or, after integer division
					// by it, falls in 1 to 1000; flags are never cleared here.
					if (num == num2)
					{
						baseLhc.SetPropertyValue(propertyInfo.Name, true);
					}
					else if ((num / num2.Value).IsBetween(1L, 1000L))
					{
						baseLhc.SetPropertyValue(propertyInfo.Name, true);
					}
				}
			}
		}
		return baseLhc;
	}

	private IEnumerable<PropertyInfo> GetLicModPropertyInfos()
	{
		return GetType().GetProperties().Where(delegate(PropertyInfo x)
        {
            return x.GetCustomAttribute<LicModAttribute>().IsNotNull();
        });
	}

	public bool IsDateValid()
	{
		// No date means no expiry; otherwise the license holds through the whole of its last day.
		if (LicenseDate.IsNull())
		{
			return true;
		}
		return LicenseDate.Value.Date >= DateTime.Now.Date;
	}
}
