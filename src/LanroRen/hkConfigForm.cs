/*
 * The settings dialog: one row per setting shown to the user, with its description as a tooltip
 * and a button for a setting that has one. OK stores the values and sends "ConfigEdited".
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LanroRen
{
	public class hkConfigForm : Form
	{
		private hkDataStoreConfig m_config;
		/// <summary>
		/// Each key shown maps to its control, which OK reads back.
		/// </summary>
		private Dictionary<string, Control> m_editors = new Dictionary<string, Control>();

		public hkConfigForm(hkDataStoreConfig config)
		{
			m_config = config;
			Text = "Settings";
			Width = 640;
			Height = 420;
			TableLayoutPanel table = new TableLayoutPanel();
			table.Dock = DockStyle.Fill;
			table.AutoScroll = true;
			// Each row fills three cells: name, editor, and the setting's button or an empty label
			// that keeps the next row aligned.
			table.ColumnCount = 3;
			ToolTip tips = new ToolTip();
			// Keys come from the registered attributes, so a value stored without SetAttributes
			// never appears here.
			foreach (string key in config.Keys)
			{
				if (config.GetAttrib<hkExposeToUserAttrib>(key) == null)
					continue;
				object value = config[key];
				hkEnumAttrib choices = config.GetAttrib<hkEnumAttrib>(key);
				Control editor;
				// A bool gets a check box even if it also has choices; a value with choices gets a
				// drop-down list; anything else becomes text, written with the invariant culture
				// so 0.5 shows as "0.5" in every locale.
				if (value is bool)
					editor = new CheckBox { Checked = (bool)value };
				else if (choices != null)
				{
					ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
					combo.Items.AddRange(choices.Choices);
					combo.SelectedItem = value;
					editor = combo;
				}
				else
					editor = new TextBox { Text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) };
				Label label = new Label { Text = key, AutoSize = true };
				hkDescriptionAttrib description = config.GetAttrib<hkDescriptionAttrib>(key);
				if (description != null)
					tips.SetToolTip(label, description.Description);
				table.Controls.Add(label);
				table.Controls.Add(editor);
				m_editors[key] = editor;
				hkCallbackButtonAttrib callback = config.GetAttrib<hkCallbackButtonAttrib>(key);
				if (callback != null)
				{
					// The callback gets the value stored in the config when it is pressed, not
					// what has been typed in the dialog.
					string name = key;
					Button button = new Button { Text = callback.Label };
					button.Click += delegate { callback.Callback(m_config, name, m_config[name]); };
					table.Controls.Add(button);
				}
				else
					table.Controls.Add(new Label());
			}
			// The click handler runs before the OK result closes the dialog; closing the window
			// any other way stores nothing.
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			ok.Click += OKButton_Click;
			Controls.Add(table);
			Controls.Add(ok);
			AcceptButton = ok;
		}

		// Each value is stored with the type of the value it replaces.
		private void OKButton_Click(object sender, EventArgs e)
		{
			foreach (KeyValuePair<string, Control> pair in m_editors)
			{
				object old = m_config[pair.Key];
				if (pair.Value is CheckBox)
					m_config[pair.Key] = ((CheckBox)pair.Value).Checked;
				else if (pair.Value is ComboBox)
					m_config[pair.Key] = ((ComboBox)pair.Value).SelectedItem;
				else
				{
					try
					{
						// The old value's type decides the conversion: an old int 5 and text "12"
						// store int 12, while "1.5" or "abc" throw FormatException and
						// "99999999999" throws OverflowException, keeping 5.
						m_config[pair.Key] = Convert.ChangeType(pair.Value.Text, old.GetType(), System.Globalization.CultureInfo.InvariantCulture);
					}
					catch (Exception ex) when (ex is FormatException || ex is OverflowException)
					{
						// Text that doesn't convert keeps the old value.
					}
				}
			}
			// The message goes out once, after every value has been stored.
			hkMessagePump.Send(this, "ConfigEdited");
		}
	}
}
