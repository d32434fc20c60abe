/*
 * Reads a block of device registers once a second and can write coefficients back to the device.
 * Start copies the window's fields into ClassParam and a fresh ConnParam, builds the device
 * through FabricaClass along with a protocol, and runs ReadLoop on a background thread; ReadLoop
 * appends each result to ValuesList through BeginInvoke. Stop sets bStopProc on the current
 * RListData and closes the device. Write checks the coefficients, shows the Avtorization dialog,
 * then sends function 0x10 through a ModBusProtocol. Each read and each coefficient write holds
 * ConnectionDevice.LockModList, so exchanges under that lock never overlap.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace SensorPompage
{
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// StartButton_Click sets this to 0 and StopProgram sets it back to 1; the test helper
        /// polls it to see that reading stopped.
        /// </summary>
        public int bStart = 1;      //1 - остановлено и готово, 0 - идет считывание
        /// <summary>
        /// ReadLoop polls bStopProc on the instance it was handed, and StopProgram sets the flag on
        /// whichever instance this field holds at that moment.
        /// </summary>
        public RListData cData = new RListData();
        /// <summary>
        /// Stays null until the first Connect. WriteCoefficients connects on its own while it is
        /// still null, and StopProgram closes it.
        /// </summary>
        internal ConnectionDevice Device;

        #region Дизайнер (компоненты и инициализация)

        internal System.Windows.Forms.ComboBox ConnTypeBox;
        internal System.Windows.Forms.TextBox PortNameText;
        internal System.Windows.Forms.TextBox BaudRateText;
        internal System.Windows.Forms.ComboBox ParityBox;
        internal System.Windows.Forms.ComboBox StopBitsBox;
        internal System.Windows.Forms.TextBox IPAddrText;
        internal System.Windows.Forms.TextBox IPPortText;
        internal System.Windows.Forms.TextBox AddressText;
        internal System.Windows.Forms.ComboBox ProtocolBox;
        internal System.Windows.Forms.TextBox FirstRegText;
        internal System.Windows.Forms.TextBox RegCountText;
        internal System.Windows.Forms.TextBox TimeOutText;
        internal System.Windows.Forms.CheckBox LogCheck;
        internal System.Windows.Forms.PictureBox StatePicture;
        internal System.Windows.Forms.ListBox ValuesList;
        internal System.Windows.Forms.TextBox CoefText;
        internal System.Windows.Forms.Button StartButton;
        internal System.Windows.Forms.Button StopButton;
        internal System.Windows.Forms.Button WriteButton;

        public MainForm()
        {
            InitializeComponent();
        }

        // Переносит поля окна в ClassParam и ConnParam и создает связной класс и протокол
        private Protocols Connect()
        {
            ClassParam.ComPort = PortNameText.Text;
            // int.Parse throws FormatException on an empty or non-numeric field. Connect does not
            // catch it, so the exception leaves the click handler before any device is made.
            ClassParam.BaudRate = int.Parse(BaudRateText.Text);
            ClassParam.Address = int.Parse(AddressText.Text);
            // ParityBox and StopBitsBox hold boxed Parity and StopBits values, so the selected
            // item unboxes straight to the enum.
            ClassParam.Parity = (Parity)ParityBox.SelectedItem;
            ClassParam.stopBits = (StopBits)StopBitsBox.SelectedItem;
            ClassParam.cTimeOut = int.Parse(TimeOutText.Text);
            ClassParam.BLog = LogCheck.Checked ? 1 : 0;

            ConnParam param = new ConnParam();
            // The cast takes the list index as the enum value, so reordering the items in
            // ConnTypeBox or ProtocolBox changes which ConnType or ProtocolType is chosen.
            param.cConnType = (ConnType)ConnTypeBox.SelectedIndex;
            param.PriborAddr = ClassParam.Address;
            param.ProtType = (ProtocolType)ProtocolBox.SelectedIndex;
            param.ComPort = ClassParam.ComPort;
            param.BaudRate = ClassParam.BaudRate;
            param.DataBits = 8;
            param.cParity = ClassParam.Parity;
            param.cStopBits = ClassParam.stopBits;
            param.IPAddr = IPAddrText.Text;
            param.IPPort = int.Parse(IPPortText.Text);

            Device = FabricaClass.CreateConnection(param);
            Device.cConnParam = param;
            Device.SetConnection(param);
            // A logger is assigned only when the box is checked; otherwise Connect leaves CLog as
            // the factory made it.
            if (ClassParam.BLog == 1)
                Device.CLog = new ClassLog();

            // Any ProtocolType other than ModBus gets SimpleProtocol.
            Protocols protocol = param.ProtType == ProtocolType.ModBus ? new ModBusProtocol() : new SimpleProtocol();
            protocol.CDevice = Device;
            return protocol;
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            // Connect runs before the register fields are parsed, so a bad first-register or count
            // field throws after Device has already been replaced.
            Protocols protocol = Connect();
            ushort first = ushort.Parse(FirstRegText.Text);
            ushort count = ushort.Parse(RegCountText.Text);
            bStart = 0;
            // Новый cData: поток прежнего пуска видит у своего bStopProc = 1 и завершается
            cData = new RListData();
            // The thread's lambda captures this local, not the field, so the thread keeps its own
            // instance after a later Start replaces cData.
            RListData data = cData;
            StartButton.Enabled = false;
            StatePicture.Image = Properties.Resources.circle_red_7155;

            Thread thread = new Thread(() => ReadLoop(data, protocol, (byte)ClassParam.Address, first, count));
            // As a background thread it does not keep the process alive once the window's message
            // loop ends.
            thread.IsBackground = true;
            thread.Start();
        }

        // Раз в секунду считывает регистры, пока не выставлен bStopProc
        private void ReadLoop(RListData data, Protocols protocol, byte address, ushort first, ushort count)
        {
            // The com path through ModbusC and ModbusConnection is used only for a ModBus protocol
            // whose device is a ComPort. A TCP device or the Simple protocol goes through
            // ReadRegisters.
            ComPort com = protocol is ModBusProtocol ? protocol.CDevice as ComPort : null;
            if (com != null)
                lock (ConnectionDevice.LockModList)
                    com.ModbusC();

            // The flag is checked only between reads, so Stop takes effect after the current
            // exchange and up to one second of sleep.
            while (data.bStopProc != 1)
            {
                ushort[] values;
                lock (ConnectionDevice.LockModList)
                    values = com != null ? com.ModbusConnection(address, first, count) : ReadRegisters(protocol, address, first, count);

                // A null result shows as an error line and the loop keeps polling instead of
                // stopping.
                string line = values == null ? "Ошибка обмена." : DateTime.Now.ToLongTimeString() + "  " + string.Join(" ", values);
                // BeginInvoke posts the append to the UI thread without waiting. Add returns the
                // new item's index, and setting TopIndex to it scrolls to the newest line.
                BeginInvoke((MethodInvoker)(() => ValuesList.TopIndex = ValuesList.Items.Add(line)));
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Builds the request head shared by reads and writes: address, function code, then the
        /// start register and the count, each split into two bytes by Hi and Lo.
        /// </summary>
        private static ProtocolExchangingData Request(byte address, int func, ushort first, ushort count)
        {
            ProtocolExchangingData req = new ProtocolExchangingData(func);
            req.AddReq(address, (byte)func, ProtocolExchangingData.Hi(first), ProtocolExchangingData.Lo(first),
                ProtocolExchangingData.Hi(count), ProtocolExchangingData.Lo(count));
            return req;
        }

        // Ответ ModBus: адрес, функция, число байт, данные; ответ Simple: число байт, данные
        private static ushort[] ReadRegisters(Protocols protocol, byte address, ushort first, ushort count)
        {
            ProtocolExchangingData req = Request(address, 3, first, count);
            // Transmit returning -1 marks a failed exchange; the null returned here becomes an
            // error line in ReadLoop.
            if (protocol.Transmit(req) == -1)
                return null;

            int start = protocol is ModBusProtocol ? 3 : 1;
            ushort[] values = new ushort[req.Response[start - 1] / 2];
            for (int i = 0; i < values.Length; i++)
                values[i] = (ushort)((req.Response[start + 2 * i] << 8) | req.Response[start + 2 * i + 1]);
            return values;
        }

        public void StopProgram()
        {
            // Only the current cData gets the flag, and ReadLoop sees it at its next check.
            cData.bStopProc = 1;
            bStart = 1;
            if (Device != null)
            {
                Device.DisconnectOperation = true;
                try
                {
                    Device.CloseDevice();
                }
                catch (NullReferenceException)
                {
                    // TCPDevice.CloseDevice needs a connection that was once opened
                }
            }

            // StopProgram may run off the UI thread, so the control updates are posted to it when
            // needed.
            if (InvokeRequired)
                BeginInvoke((MethodInvoker)ShowStopped);
            else
                ShowStopped();
        }

        private void ShowStopped()
        {
            StatePicture.Image = Properties.Resources.circle_Gray;
            StartButton.Enabled = true;
        }

        private void StopButton_Click(object sender, EventArgs e)
        {
            StopProgram();
        }

        // Коэффициенты из поля: числа от 0 до 65535 через пробел; null, если их нет
        private ushort[] Coefficients()
        {
            try
            {
                // Split drops empty entries, so repeated spaces do no harm. ushort.Parse throws on
                // anything non-numeric or outside 0 to 65535, so "1 70000" fails. The catch sends
                // that, and an empty field that gives an empty array, to the warning below.
                ushort[] values = Array.ConvertAll(CoefText.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), ushort.Parse);
                if (values.Length > 0)
                    return values;
            }
            catch (Exception)
            {
            }
            MessageBox.Show("Введите коэффициенты: числа от 0 до 65535 через пробел.", "Сообщение программы",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        private void WriteButton_Click(object sender, EventArgs e)
        {
            // The coefficients are checked before the dialog opens, so a bad field warns without
            // asking for the password. WriteCoefficients runs only if IsCorrected is true after
            // ShowDialog returns.
            if (Coefficients() == null)
                return;
            using (Avtorization avtorization = new Avtorization())
            {
                avtorization.ShowDialog(this);
                if (avtorization.IsCorrected)
                    WriteCoefficients();
            }
        }

        // Записывает коэффициенты с первого регистра функцией 0x10
        public void WriteCoefficients()
        {
            ushort[] values = Coefficients();
            if (values == null)
                return;

            int res;
            // Holding the lock keeps this write from running between two of ReadLoop's reads on
            // the same device.
            lock (ConnectionDevice.LockModList)
            {
                // Without an earlier Start, Connect builds Device from the current fields. Its
                // returned protocol is dropped because the write always goes through
                // ModBusProtocol.
                if (Device == null)
                    Connect();
                ProtocolExchangingData req = Request((byte)ClassParam.Address, 0x10, ushort.Parse(FirstRegText.Text), (ushort)values.Length);
                // After the head comes a byte count of two per value, then each value split by Hi
                // and Lo; two coefficients add the byte 4 and then four data bytes.
                req.AddReq((byte)(values.Length * 2));
                foreach (ushort v in values)
                    req.AddReq(ProtocolExchangingData.Hi(v), ProtocolExchangingData.Lo(v));

                ModBusProtocol protocol = new ModBusProtocol();
                protocol.CDevice = Device;
                res = protocol.Transmit(req);
            }
            MessageBox.Show(res == -1 ? "Коэффициенты не записаны." : "Коэффициенты записаны.", "Сообщение программы",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Подпись слева и поле справа в строке row
        private void AddField(int row, string caption, Control field, string name)
        {
            Label label = new Label();
            label.Location = new Point(12, 15 + row * 27);
            label.Size = new Size(130, 20);
            label.Text = caption;
            field.Location = new Point(150, 12 + row * 27);
            field.Name = name;
            field.Size = new Size(150, 20);
            this.Controls.Add(label);
            this.Controls.Add(field);
        }

        /// <summary>
        /// Builds the controls in code. The twelve connection fields go through AddField in rows 0
        /// to 11; the rest are placed at fixed points and added to the form at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.ConnTypeBox = new System.Windows.Forms.ComboBox();
            this.PortNameText = new System.Windows.Forms.TextBox();
            this.BaudRateText = new System.Windows.Forms.TextBox();
            this.ParityBox = new System.Windows.Forms.ComboBox();
            this.StopBitsBox = new System.Windows.Forms.ComboBox();
            this.IPAddrText = new System.Windows.Forms.TextBox();
            this.IPPortText = new System.Windows.Forms.TextBox();
            this.AddressText = new System.Windows.Forms.TextBox();
            this.ProtocolBox = new System.Windows.Forms.ComboBox();
            this.FirstRegText = new System.Windows.Forms.TextBox();
            this.RegCountText = new System.Windows.Forms.TextBox();
            this.TimeOutText = new System.Windows.Forms.TextBox();
            this.LogCheck = new System.Windows.Forms.CheckBox();
            this.StatePicture = new System.Windows.Forms.PictureBox();
            this.ValuesList = new System.Windows.Forms.ListBox();
            this.CoefText = new System.Windows.Forms.TextBox();
            this.StartButton = new System.Windows.Forms.Button();
            this.StopButton = new System.Windows.Forms.Button();
            this.WriteButton = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // Поля связи
            this.ConnTypeBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ConnTypeBox.Items.AddRange(new object[] { "COM", "TCP" });
            this.ConnTypeBox.SelectedIndex = 0;
            AddField(0, "Тип связи:", this.ConnTypeBox, "ConnTypeBox");
            this.PortNameText.Text = "COM1";
            AddField(1, "COM-порт:", this.PortNameText, "PortNameText");
            this.BaudRateText.Text = "9600";
            AddField(2, "Скорость:", this.BaudRateText, "BaudRateText");
            this.ParityBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ParityBox.Items.AddRange(new object[] { Parity.None, Parity.Odd, Parity.Even, Parity.Mark, Parity.Space });
            this.ParityBox.SelectedIndex = 0;
            AddField(3, "Четность:", this.ParityBox, "ParityBox");
            this.StopBitsBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.StopBitsBox.Items.AddRange(new object[] { StopBits.One, StopBits.OnePointFive, StopBits.Two });
            this.StopBitsBox.SelectedIndex = 0;
            AddField(4, "Стоповые биты:", this.StopBitsBox, "StopBitsBox");
            this.IPAddrText.Text = "127.0.0.1";
            AddField(5, "IP-адрес:", this.IPAddrText, "IPAddrText");
            this.IPPortText.Text = "5020";
            AddField(6, "IP-порт:", this.IPPortText, "IPPortText");
            this.AddressText.Text = "1";
            AddField(7, "Адрес прибора:", this.AddressText, "AddressText");
            this.ProtocolBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ProtocolBox.Items.AddRange(new object[] { "ModBus", "Simple" });
            this.ProtocolBox.SelectedIndex = 0;
            AddField(8, "Протокол:", this.ProtocolBox, "ProtocolBox");
            this.FirstRegText.Text = "0";
            AddField(9, "Первый регистр:", this.FirstRegText, "FirstRegText");
            this.RegCountText.Text = "8";
            AddField(10, "Число регистров:", this.RegCountText, "RegCountText");
            this.TimeOutText.Text = "500";
            AddField(11, "Таймаут, мс:", this.TimeOutText, "TimeOutText");

            // LogCheck
            this.LogCheck.Location = new System.Drawing.Point(12, 339);
            this.LogCheck.Name = "LogCheck";
            this.LogCheck.Size = new System.Drawing.Size(288, 24);
            this.LogCheck.Text = "Вести лог обмена";

            // StatePicture
            this.StatePicture.Image = Properties.Resources.circle_Gray;
            this.StatePicture.Location = new System.Drawing.Point(320, 12);
            this.StatePicture.Name = "StatePicture";
            this.StatePicture.Size = new System.Drawing.Size(32, 32);
            this.StatePicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;

            // ValuesList
            this.ValuesList.Location = new System.Drawing.Point(320, 52);
            this.ValuesList.Name = "ValuesList";
            this.ValuesList.Size = new System.Drawing.Size(400, 255);

            // CoefText
            this.CoefText.Location = new System.Drawing.Point(320, 339);
            this.CoefText.Name = "CoefText";
            this.CoefText.Size = new System.Drawing.Size(400, 20);
            Label coefLabel = new Label();
            coefLabel.Location = new System.Drawing.Point(320, 316);
            coefLabel.Size = new System.Drawing.Size(400, 20);
            coefLabel.Text = "Коэффициенты (через пробел):";

            // StartButton
            this.StartButton.Location = new System.Drawing.Point(12, 380);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new System.Drawing.Size(130, 24);
            this.StartButton.Text = "Старт";
            this.StartButton.UseVisualStyleBackColor = true;
            this.StartButton.Click += new System.EventHandler(this.StartButton_Click);

            // StopButton
            this.StopButton.Location = new System.Drawing.Point(170, 380);
            this.StopButton.Name = "StopButton";
            this.StopButton.Size = new System.Drawing.Size(130, 24);
            this.StopButton.Text = "Стоп";
            this.StopButton.UseVisualStyleBackColor = true;
            this.StopButton.Click += new System.EventHandler(this.StopButton_Click);

            // WriteButton
            this.WriteButton.Location = new System.Drawing.Point(520, 380);
            this.WriteButton.Name = "WriteButton";
            this.WriteButton.Size = new System.Drawing.Size(200, 24);
            this.WriteButton.Text = "Записать коэффициенты";
            this.WriteButton.UseVisualStyleBackColor = true;
            this.WriteButton.Click += new System.EventHandler(this.WriteButton_Click);

            // MainForm
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(734, 418);
            this.Controls.Add(this.LogCheck);
            this.Controls.Add(this.StatePicture);
            this.Controls.Add(this.ValuesList);
            this.Controls.Add(coefLabel);
            this.Controls.Add(this.CoefText);
            this.Controls.Add(this.StartButton);
            this.Controls.Add(this.StopButton);
            this.Controls.Add(this.WriteButton);
            this.Name = "MainForm";
            this.Text = "Датчик: считывание регистров";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
