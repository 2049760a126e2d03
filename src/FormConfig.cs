/*
 * Fills the dialog from the settings in Utils, lays out each setting as a row with a label and its
 * control, and on OK copies the controls back into Utils and saves them. The constructor reloads
 * the registry first, so the dialog shows the stored values. Cancel has no handler, so it only
 * closes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NavPC
{
	/// <summary>
	///   The settings dialog opened by "Configure NavPC": OK saves the settings to the add-in's
	///   registry key, where the reading thread picks them up; Cancel saves nothing.
	/// </summary>
	public class FormConfig : Form
	{
		private ComboBox		m_oComboGPSComPort		= new ComboBox();
		private NumericUpDown	m_oNumericUpdateGPS		= new NumericUpDown();
		private CheckBox		m_oCheckEnableCenter	= new CheckBox();
		private CheckBox		m_oCheckEnableTrace		= new CheckBox();
		private NumericUpDown	m_oNumericUploadData	= new NumericUpDown();
		private TextBox			m_oTextUploadURL		= new TextBox();

		public FormConfig()
		{
			Text = "Configure NavPC";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new Size(392, 216);

			Utils.LoadRegistry();
			Utils.GetSerialPorts(new Utils.GetSerialPortsCallbackDelegate(AddSerialPort));
			// Text is set after the ports are listed, and the combo box also takes a port name
			// that is not in the list.
			m_oComboGPSComPort.Text = Utils.m_strGPSComPort;
			// Minimum and Maximum are set before Value because a NumericUpDown throws when Value
			// is outside its range, so a stored interval outside 1 to 86400 throws here.
			m_oNumericUpdateGPS.Minimum = 1;
			m_oNumericUpdateGPS.Maximum = 86400;
			m_oNumericUpdateGPS.Value = Utils.m_intUpdateGPS;
			m_oCheckEnableCenter.Checked = Utils.m_boolEnableCenter;
			m_oCheckEnableTrace.Checked = Utils.m_boolEnableTrace;
			// Minimum stays at its default of 0, which the label uses to mean never upload.
			m_oNumericUploadData.Maximum = 86400;
			m_oNumericUploadData.Value = Utils.m_intUploadData;
			m_oTextUploadURL.Text = Utils.m_strUploadURL;

			AddSetting("GPS port", m_oComboGPSComPort);
			AddSetting("Read the GPS every (seconds)", m_oNumericUpdateGPS);
			AddSetting("Centre the map on the GPS", m_oCheckEnableCenter);
			AddSetting("Trace the path", m_oCheckEnableTrace);
			AddSetting("Upload every (seconds, 0: never)", m_oNumericUploadData);
			AddSetting("Upload URL", m_oTextUploadURL);

			Button oButtonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(224, 180, 75, 24) };
			oButtonOK.Click += new EventHandler(ButtonOK_Click);
			Button oButtonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(305, 180, 75, 24) };
			Controls.AddRange(new Control[] { oButtonOK, oButtonCancel });
			AcceptButton = oButtonOK;
			CancelButton = oButtonCancel;
		}

		/// <summary>Adds a label and its control on the next row.</summary>
		private void AddSetting(string strLabel, Control oControl)
		{
			// Each earlier call added two controls, so half the count is the row index. The third
			// setting finds 4 controls and gets a top of 12 + 2 × 28 = 68. The buttons are added
			// last so they don't shift the rows, and the sixth row sits at 152, above the buttons
			// at 180.
			int intTop = 12 + Controls.Count / 2 * 28;
			oControl.SetBounds(204, intTop, 176, 22);
			Controls.AddRange(new Control[] { new Label { Text = strLabel, Bounds = new Rectangle(12, intTop + 3, 190, 20) }, oControl });
		}

		private void AddSerialPort(Utils.SerialPortInfo oSerialPortInfo)
		{
			m_oComboGPSComPort.Items.Add(oSerialPortInfo.strPortName);
		}

		private void ButtonOK_Click(object sender, EventArgs e)
		{
			// The reading thread reloads the settings every pass, so they are set and saved as one.
			lock (typeof(Utils))
			{
				Utils.m_strGPSComPort = m_oComboGPSComPort.Text;
				// The casts lose nothing, because both boxes show whole numbers.
				Utils.m_intUpdateGPS = (int) m_oNumericUpdateGPS.Value;
				Utils.m_boolEnableCenter = m_oCheckEnableCenter.Checked;
				Utils.m_boolEnableTrace = m_oCheckEnableTrace.Checked;
				Utils.m_intUploadData = (int) m_oNumericUploadData.Value;
				Utils.m_strUploadURL = m_oTextUploadURL.Text;
				Utils.SaveRegistry();
			}
		}
	}
}
