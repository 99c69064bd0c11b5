using System;
using System.Reflection;
using System.Windows.Forms;

namespace SettingsForms
{
	/// <summary>
	/// Opens one of TalneNia's settings forms the way its host did:
	///   SettingsForms DRIRecorder.GetSettingsForm      a recorder's own form (GetSettingsForm, GetScanningForm)
	///   SettingsForms TVMediaEPGSourceUserControl      a form or user control (shown in a window)
	///   SettingsForms DigitalDVBTSettings DeviceStandard=DVB-T
	///                                                  a page made for a recorder, whose properties follow
	/// The names are looked up in TalneNia.dll, so a form opens once it is in the build.
	/// </summary>
	static class Program
	{
		static Type Find(string name)
		{
			Type type = typeof(TalneNia.RecordingService).Assembly.GetType("TalneNia." + name);
			if (type == null)
			{
				throw new ArgumentException("TalneNia." + name + " is not in this build");
			}
			return type;
		}

		static object Create(Type type, string[] settings)
		{
			ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
			object[] arguments = null;
			// A constructor whose parameters are all given by name (DigitalRecorder's DeviceFilter,
			// DeviceInstance, DeviceStandard) is used as the program uses it: a DVB-S recorder gets its LNBs there.
			foreach (ConstructorInfo named in type.GetConstructors())
			{
				ParameterInfo[] wanted = named.GetParameters();
				string[] given = Array.ConvertAll(wanted, p => Array.Find(settings, s => s.StartsWith(p.Name + "=", StringComparison.OrdinalIgnoreCase)));
				if (wanted.Length > 0 && Array.IndexOf(given, null) < 0)
				{
					constructor = named;
					arguments = Array.ConvertAll(wanted, p => Convert.ChangeType(given[p.Position].Split(new char[] { '=' }, 2)[1], p.ParameterType));
				}
			}
			if (constructor != null)
			{
				object created = constructor.Invoke(arguments);
				foreach (string setting in settings)
				{
					string[] pair = setting.Split(new char[] { '=' }, 2);
					PropertyInfo property = type.GetProperty(pair[0]);
					if (property != null && property.CanWrite)
					{
						property.SetValue(created, Convert.ChangeType(pair[1], property.PropertyType));
						continue;
					}
					// A read-only property (set from the capture source's stored configuration) is
					// set through the field behind it.
					string fieldName = char.ToLower(pair[0][0]) + pair[0].Substring(1);
					for (Type t = type; t != null; t = t.BaseType)
					{
						FieldInfo field = t.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
						if (field != null)
						{
							field.SetValue(created, Convert.ChangeType(pair[1], field.FieldType));
							break;
						}
					}
				}
				return created;
			}
			// A page made for a recorder: the recorder is made first; what follows it (the channel
			// an edit dialog opens with) is left empty, as for a new one.
			ParameterInfo[] parameters = type.GetConstructors()[0].GetParameters();
			object[] values = new object[parameters.Length];
			values[0] = Create(parameters[0].ParameterType, settings);
			return Activator.CreateInstance(type, values);
		}

		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Usage: SettingsForms <Type>[.<Method>] [Property=value ...]");
				return 1;
			}
			string[] name = args[0].Split('.');
			string[] settings = new string[args.Length - 1];
			Array.Copy(args, 1, settings, 0, settings.Length);

			Application.EnableVisualStyles();
			object shown;
			if (name.Length == 2)
			{
				Type type = Find(name[0]);
				shown = type.GetMethod(name[1], Type.EmptyTypes).Invoke(Create(type, settings), null);
			}
			else
			{
				shown = Create(Find(name[0]), settings);
			}
			if (shown == null)
			{
				Console.WriteLine(args[0] + " gives no form for this recorder");
				return 1;
			}
			Form form = shown as Form;
			if (form == null)
			{
				Control page = (Control)shown;
				form = new Form();
				form.Text = name[0];
				form.ClientSize = page.Size;
				form.Controls.Add(page);
			}
			Application.Run(form);
			return 0;
		}
	}
}
