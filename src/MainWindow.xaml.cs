/*
 * Polls a Modbus TCP server once a second through EasyModbus after the user connects, and lists
 * what it reads. The connect button takes the address from a text box and opens the link. The
 * client's ConnectedChanged event and the timer both write to the same status text. Each tick
 * reads 64 discrete inputs, then one input register per header label, then the coil chosen in
 * outid. Any failed read shows the error, disconnects and ends that tick. The on/off buttons write
 * to the coil chosen in the same outid box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EasyModbus;

namespace WpfApp1
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private ModbusClient modbusClient;
        public bool[] inputstatus;
        public int[] registers;
        /// <summary>
        /// Labels pair with input registers by index, and the array length sets how many registers
        /// are read, so adding a label reads one more register.
        /// </summary>
        public string[] head = { "Temp(1)", "Temp(2)", "Temp(3)", "Temp(4)", "Temp(5)", "Temp(6)", "Temp(7)", "Temp(8)", "Hum(1)", "Hum(2)", "Hum(3)", "Hum(4)", "Hum(5)", "Hum(6)", "Hum(7)", "Hum(8)", "TVOC(1)", "CO2(1)", "AIV", "Nlv", "Ac", "Uz[mV]", "Min", "Hour", "Day", "Month", "Year", "Fail code" };
        public MainWindow()
        {
            InitializeComponent();
            this.modbusClient = new ModbusClient();
            this.modbusClient.Port = 502;                 // Port for TCP/IP-Connection = 502
            this.modbusClient.ConnectionTimeout = 2000;   // Timeout for Connection --> 2000ms = 2s

            // UpdateConnectedChanged sets the status text from the Connected flag whenever the
            // client raises this event.
            this.modbusClient.ConnectedChanged += new ModbusClient.ConnectedChangedHandler(this.UpdateConnectedChanged);
            // A DispatcherTimer ticks on the UI thread, so OnTimedEvent can change controls
            // directly; it ticks every second whether or not a connection is open.
            System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(OnTimedEvent);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
        }

        private void connButton_Click(object sender, RoutedEventArgs e)
        { // IP-Adresse lesen
            // The address is read at click time, so it can be changed between connection attempts.
            this.modbusClient.IPAddress = this.ipbox.Text;

            try
            {
                this.modbusClient.Connect();
            }
            catch (Exception ex)
            {
                // A failed connect only shows a message box; ticks keep skipping reads while
                // Connected is false.
                MessageBox.Show(ex.Message, "Connection error");     // no connection to server
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        { // Close connection
            this.modbusClient.Disconnect();
        }

        private void UpdateConnectedChanged(object sender)
        {   // UpdateConnectedChanged
            if (this.modbusClient.Connected == true)
                this.txtConnectedStatus.Text = "Connected to Server";
            else
                this.txtConnectedStatus.Text = "Not Connected to Server";
        }
        /// <summary>
        /// The three reads run in order, and the status reaches "Connected" only after all of them
        /// succeed; an error stops the tick early.
        /// </summary>
        public void OnTimedEvent(Object sender, EventArgs e)
        {
            if (this.modbusClient.Connected == true)
            {
                this.txtConnectedStatus.Text = "Reading..";
                try
                {
                    this.lista.Items.Clear();
                    // Addresses are zero-based, but the list shows them one-based, so a true input
                    // at index 0 appears as "I1 1".
                    inputstatus = this.modbusClient.ReadDiscreteInputs(0, 64);
                    for (int i = 0; i < inputstatus.Length; i++)
                    {
                        int k = i + 1;
                        int s;
                        if (inputstatus[i])
                            s = 1;
                        else s = 0;
                        this.lista.Items.Add("I" + k + " " + s);
                    }
                }
                catch (Exception ex)
                {
                    this.txtConnectedStatus.Text = "ReadDiscreteInputs Error " + ex.Message;
                    modbusClient.Disconnect();
                    return;
                }


                try
                {
                    this.reglista.Items.Clear();
                    registers = this.modbusClient.ReadInputRegisters(0, head.Length);
                    for (int i = 0; i < registers.Length; i++)
                    {
                        // The first eight registers are temperatures in tenths: a raw value of 235
                        // is shown as "Temp(1) 23.5". All other registers are shown as raw
                        // integers.
                        if (i < 8)
                        {
                            double f = registers[i] / 10.0D;
                            string s = f.ToString("0.0");
                            this.reglista.Items.Add(head[i] + " " + s);
                        }
                        else
                            this.reglista.Items.Add(head[i] + " " + registers[i]);

                    }
                }
                catch (Exception ex)
                {

                    this.txtConnectedStatus.Text = "ReadInputRegisters Error " + ex.Message;
                    modbusClient.Disconnect();
                    return;
                }
                // outid holds a one-based coil number from 1 to 48. An entry of 5 reads coil
                // address 4, and invalid text skips the read and leaves outstate unchanged.
                if (int.TryParse(outid.Text, out var output) && output > 0 && output < 49)
                {
                    int b;
                    try
                    {
                        if (this.modbusClient.ReadCoils(output - 1, 1)[0] == true)
                            b = 1;
                        else
                            b = 0;
                    }
                    catch (Exception ex)
                    {
                        this.txtConnectedStatus.Text = "ReadCoils Error " + ex.Message;
                        modbusClient.Disconnect();
                        return;
                    }
                    // This line sits outside the try, so outstate changes only after a successful
                    // read.
                    outstate.Text = b.ToString();
                }

                this.txtConnectedStatus.Text = "Connected";
            }
        }

        /// <summary>
        /// Writes true only while connected, with the same 1 to 48 range and offset as the tick's
        /// read. A write error disconnects just as a read error does, and the next tick shows the
        /// new coil state in outstate.
        /// </summary>
        private void on1Button_Click(object sender, RoutedEventArgs e)
        {

            if (int.TryParse(outid.Text, out var output) && output > 0 && output < 49)
            {
                try
                {
                    if (this.modbusClient.Connected)
                        this.modbusClient.WriteSingleCoil(output - 1, true);
                }
                catch (Exception ex)
                {
                    this.txtConnectedStatus.Text = "WriteCoil Error " + ex.Message;
                    modbusClient.Disconnect();
                }
            }

        }
        /// <summary>
        /// Same as on1Button_Click, but writes false to the coil.
        /// </summary>
        private void off1Button_Click(object sender, RoutedEventArgs e)
        {

            if (int.TryParse(outid.Text, out var output) && output > 0 && output < 49)
            {
                try
                {
                    if (this.modbusClient.Connected)
                        this.modbusClient.WriteSingleCoil(output - 1, false);

                }
                catch (Exception ex)
                {
                    this.txtConnectedStatus.Text = "WriteCoil Error " + ex.Message;
                    modbusClient.Disconnect();
                }
            }
        }


    }
}
