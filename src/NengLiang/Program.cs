/*
 * Runs a TCP server on the loopback address that polls connected meters over Modbus RTU and prints
 * decoded register values. Main repeatedly sends each socket in OnLineDic one
 * read-holding-registers request per RegisterType entry, pausing TRAS milliseconds (rounded up)
 * between frames. It records each sent address in SendKeyDic. A receive task per client cuts the
 * byte stream into reply frames, checks their CRC and pairs each frame with the oldest unanswered
 * address, so replies must come back in send order. JudgmentFunction then routes read replies
 * through readData to the analysisUnit overload picked by the table's type column.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ToolKitlib;
using CRClib;

namespace NengLiang
{
    class NengLiang
    {
        /// <summary>
        /// Configured in Main before anything else runs; each sent frame and each cut reply frame
        /// is logged through it.
        /// </summary>
        private static ILog log;

      

        /// <summary>
        /// Values are starting register addresses. Gaps follow two-register entries: for example,
        /// 瞬时流量 at 0 also covers register 1, so the next entry starts at 2.
        /// </summary>
        public enum qRegisterType
        {
            瞬时流量 = 0,
            供水温度 = 2,
            回水温度 = 3,
            采样值 = 4,
            累计流量整数 = 5,
            累计流量小数 = 7,
            正累计流量整数 = 8,
            正累计流量小数 = 10,
            负累计流量整数 = 11,
            负累计流量小数 = 13,
            瞬时热量 = 14,
            修改版本号 = 16,
            语言 = 17,
            表地址 =18,
            仪表通讯速度 = 19,
            修改口径 = 20,
            流量单位 = 21,
            流量积算单位 = 22,
            零点采样值 = 23,
            仪表系数 = 24,
            热量系数 = 25,
            供水温度系数 = 26,
            回水温度系数 = 27,
            小信号切除点 = 28,
            修改脉冲单位 = 29,
            允许切除显示 = 30,
            反向输出允许 = 31,
            电流输出类型 = 32,
            脉冲输出方式 = 33,
            频率输出范围 = 34,
            空管报警允许 = 35,
            空管报警阈值 = 36,
            上限报警允许 = 37,
            上限报警数值 = 38,
            下限报警允许 = 39,
            下限报警数值 = 40,
            励磁报警允许 = 41,
            传感器系数 = 42,
            预留 = 43,
            空管采样值 = 44,
            报警信息 = 45,
            电流零点修正 = 46,
            电流满度修正 = 47,
            仪表量程设置 = 48,
            测量阻尼时间 = 49,
            流量方向选择项 = 50,
            累计热量整数 = 51,
            累计热量小数 = 53,
            累计冷量整数 = 54,
            累计冷量小数 = 56,
        }


        /// <summary>
        /// Listening socket created in init; ListenConnection blocks on it for the life of the
        /// process.
        /// </summary>
        public  static Socket serverSocket;
        /// <summary>
        /// Endpoint strings of connected clients, kept alongside OnLineDic. This is a plain List,
        /// so each access in addOnLine takes its lock, because the accept and receive tasks change
        /// it concurrently.
        /// </summary>
        public static List<string> idOnLine = new List<string>();
        /// <summary>
        /// Connected sockets keyed by RemoteEndPoint text (address and port). Main enumerates it
        /// while other tasks add and remove entries, which ConcurrentDictionary tolerates.
        /// </summary>
        public static ConcurrentDictionary<string, Socket> OnLineDic = new ConcurrentDictionary<string, Socket>();
        public static Encoding encoding = Encoding.Default;
        /// <summary>
        /// Seconds Main sleeps before each polling round.
        /// </summary>
        public static int loopTime = 10;
        /// <summary>
        /// Pause in milliseconds between request frames. Main rounds it up, so 13.124999 becomes 14
        /// ms. It is replaced by console input in BaudRate and by the meter's reported speed in
        /// analysisUnit.
        /// </summary>
        public static float TRAS = 13.124999f;
        /// <summary>
        /// Maps a register address to {display name, "ulong" or "uint" decode type, two flag
        /// characters, register count}. The count goes into the request, and the type picks the
        /// analysisUnit overload.
        /// </summary>
        public static Dictionary<int, string[]> RegisterType;
        // 每个仪表已发送、待应答的寄存器，按发送顺序
        public static ConcurrentDictionary<Socket, ConcurrentQueue<int>> SendKeyDic = new ConcurrentDictionary<Socket, ConcurrentQueue<int>>();
       
        /// <summary>
        /// Fills the table only once; a second call keeps the existing dictionary. In the flag
        /// string, a second character of 'n' drops read (0x03) replies and a first character of 'n'
        /// drops write (0x10) replies in JudgmentFunction. Every entry here has 'y' as its second
        /// character, so no read reply is dropped by it.
        /// </summary>
        public static void AddDictionary()
        {
            if (RegisterType == null)
            {
                RegisterType = new Dictionary<int, string[]>();
                RegisterType.Add((int)qRegisterType.瞬时流量, new string[] { "瞬时流量", "ulong" ,"ny","2"});
                RegisterType.Add((int)qRegisterType.供水温度, new string[] { "供水温度", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.回水温度, new string[] { "回水温度", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.采样值, new string[] { "采样值", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.累计流量整数, new string[] { "累计流量整数", "ulong", "ny", "2" });
                RegisterType.Add((int)qRegisterType.累计流量小数, new string[] { "累计流量小数", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.正累计流量整数, new string[] { "正累计流量整数", "ulong", "yy", "2" });
                RegisterType.Add((int)qRegisterType.正累计流量小数, new string[] { "正累计流量小数", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.负累计流量整数, new string[] { "负累计流量整数", "ulong", "yy", "2" });
                RegisterType.Add((int)qRegisterType.负累计流量小数, new string[] { "负累计流量小数", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.瞬时热量,  new string[] { "瞬时热量", "ulong", "ny", "2" });
                RegisterType.Add((int)qRegisterType.修改版本号, new string[] { "修改版本号", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.语言, new string[] { "语言", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.表地址, new string[] { "表地址", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.仪表通讯速度, new string[] { "仪表通讯速度", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.修改口径, new string[] { "修改口径", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.流量单位, new string[] { "流量单位", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.流量积算单位, new string[] { "流量积算单位", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.零点采样值, new string[] { "零点采样值", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.仪表系数, new string[] { "仪表系数", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.热量系数, new string[] { "热量系数", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.供水温度系数, new string[] { "供水温度系数", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.回水温度系数, new string[] { "回水温度系数", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.小信号切除点, new string[] { "小信号切除点", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.修改脉冲单位, new string[] { "修改脉冲单位", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.允许切除显示, new string[] { "允许切除显示", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.反向输出允许, new string[] { "反向输出允许", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.电流输出类型, new string[] { "电流输出类型", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.脉冲输出方式, new string[] { "脉冲输出方式", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.频率输出范围, new string[] { "频率输出范围", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.空管报警允许, new string[] { "空管报警允许", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.空管报警阈值, new string[] { "空管报警阈值", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.上限报警允许, new string[] { "上限报警允许", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.上限报警数值, new string[] { "上限报警数值", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.下限报警允许, new string[] { "下限报警允许", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.下限报警数值, new string[] { "下限报警数值", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.励磁报警允许, new string[] { "励磁报警允许", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.传感器系数, new string[] { "传感器系数", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.预留, new string[] { "预留", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.空管采样值, new string[] { "空管采样值", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.报警信息, new string[] { "报警信息", "uint", "ny", "1" });
                RegisterType.Add((int)qRegisterType.电流零点修正, new string[] { "电流零点修正", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.电流满度修正, new string[] { "电流满度修正", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.仪表量程设置, new string[] { "仪表量程设置", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.测量阻尼时间, new string[] { "测量阻尼时间", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.流量方向选择项, new string[] { "流量方向选择项", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.累计热量整数, new string[] { "累计热量整数", "ulong", "yy", "2" });
                RegisterType.Add((int)qRegisterType.累计热量小数, new string[] { "累计热量小数", "uint", "yy", "1" });
                RegisterType.Add((int)qRegisterType.累计冷量整数, new string[] { "累计冷量整数", "ulong", "yy", "2" });
                RegisterType.Add((int)qRegisterType.累计冷量小数, new string[] { "累计冷量小数", "uint", "yy", "1" });
            }
        }
        static void Main(string[] args)
        {
            // Logging must be configured before the logger is fetched and before any task starts
            // sending or receiving.
            log4net.Config.XmlConfigurator.Configure();
            log = LogManager.GetLogger("loginfo");
            AddDictionary();
            // init starts the accept and console tasks and returns. If binding fails it only
            // prints, and this loop then runs with no client ever joining.
            init();
            while (true)
            {
                // Polling starts only once at least one client is registered; until then the loop
                // re-checks the count without a pause.
                if (OnLineDic.Count == 0)
                {
                }
                else
                {
                    // The sleep comes before each round, so the first requests go out loopTime
                    // seconds after a client is seen.
                    System.Threading.Thread.Sleep(1000 * loopTime);
                    // Computed once per round, so a TRAS change from the console or from a 仪表通讯速度
                    // reply takes effect on the next round.
                    int ms = (int)Math.Ceiling(TRAS);
                    Console.WriteLine("发送报文间隔:" + ms.ToString() + " 毫秒");
                    // Every request goes to slave address 1 with function 0x03 (read holding
                    // registers).
                    byte DevAdd = 0x01;
                    byte Code = 0x03;
                    byte[] sendBytes;
                    // Clients are polled one after another. With the table's 50 entries and the
                    // default 14 ms, one client takes about 700 ms of pauses per round.
                    foreach (Socket clientSocket in OnLineDic.Values)
                    {
                        // 每轮重新对应，上一轮未应答的寄存器不再占位
                        ConcurrentQueue<int> sentKeys = SendKeyDic[clientSocket] = new ConcurrentQueue<int>();
                        // Requests go out in the table's enumeration order, and sentKeys records
                        // that exact order for ReceiveMsg to match against.
                        foreach (int key in RegisterType.Keys)
                        {

                            // A negative rounded TRAS, which only console input can set, skips
                            // every key, so nothing is sent to this client this round.
                            if (ms < 0)
                            {
                                continue;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(ms);
                            }

                            // For example, key 5 (累计流量整数) with count "2" builds 01 03 00 05 00 02
                            // plus its CRC.
                            ushort Start = (ushort)key;
                            ushort length = ushort.Parse(RegisterType[key][3]);
                            sendBytes = ReadKeepRegisters(DevAdd, Code, Start, length);
                            log.Info("发送至" + clientSocket.RemoteEndPoint?.ToString() + ": " + ToolKit.byteArrayToHexString(sendBytes));
                            // Enqueued before Send, so the address is already waiting when a fast
                            // reply arrives on the receive task.
                            sentKeys.Enqueue(key);
                            // 仪表已断开时不再发送，由接收线程将其下线
                            try { clientSocket.Send(sendBytes); } catch (SocketException) { break; }
                        }
                    }

                }


            }

        }

        /// <summary>
        /// 服务器初始化
        /// </summary>
        public static void init()
        {
            try
            {
                // Binding to the loopback address means only connections from this machine are
                // accepted.
                string serverIp = "127.0.0.1";
                int serverIPort = 12303;
                serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint serverIEndPoint = new IPEndPoint(IPAddress.Parse(serverIp), serverIPort);
                serverSocket.Bind(serverIEndPoint);
                // Up to 1000 pending connections can wait for Accept.
                serverSocket.Listen(1000);
                // Both loops block for good, so each runs on its own task and init returns right
                // after starting them.
                Task.Run(() =>
                {
                     ListenConnection();
                    
                });
                Task.Run(() =>
                {
                    BaudRate();

                });

            }
            catch (Exception ex)
            {
                Console.WriteLine("服务器初始化异常:" + ex.Message);
            }
        }

        /// <summary>
        /// Each console line replaces TRAS with the parsed number, so the value typed is the frame
        /// pause in milliseconds, not a baud rate. An unparseable line prints an error and keeps
        /// the old value, and end of input ends the task.
        /// </summary>
        private static void BaudRate()
        {
            string line;
            while ((line = Console.ReadLine()) != null)// 输入结束时不再读取
            {
                try
                {
                    TRAS= float.Parse(line);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("输入波特率错误:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 监听客户端
        /// </summary>
        private static void ListenConnection()
        {
            while (true)
            {
                // Accept blocks. Each accepted client is registered before its receive task
                // starts, so Main polls it from its next round.
                Socket clientSocket = serverSocket.Accept();//命令线程阻塞
                // This endpoint text is the key in both online collections and is recomputed from
                // the socket on removal.
                string clientIp = clientSocket.RemoteEndPoint.ToString();
                addOnLine(clientIp, clientSocket, true);
                Console.WriteLine(clientSocket.RemoteEndPoint.ToString() + "上线了");
                Task.Run(() => ReceiveMsg(clientSocket));
            }
        }

        /// <summary>
        /// 监听客户端发送数据
        /// </summary>
        /// <param name="clientSocket"></param>
        private static void ReceiveMsg(Socket clientSocket)
        {
           
            // Reused per frame: sbData holds the hex text before the CRC, and sbCrc holds its last
            // four digits.
            StringBuilder sbData=new StringBuilder("");
            StringBuilder sbCrc = new StringBuilder("");
            List<byte> rev = new List<byte>();// 尚未切成整帧的接收数据
            while (true)
            {
                byte[] bytes = new byte[1024];
                int length = -1;
                try
                {
                     // A receive error and a zero-byte read (peer closed) both unregister the
                     // client and end this task; nothing else stops the loop.
                     length = clientSocket.Receive(bytes);//线程阻塞
                }
                catch (Exception)
                {
                    addOnLine(clientSocket.RemoteEndPoint.ToString(), clientSocket, false);
                    Console.WriteLine(clientSocket.RemoteEndPoint.ToString() + "下线了");
                    return;
                }
                if (length == 0)
                {
                    addOnLine(clientSocket.RemoteEndPoint.ToString(), clientSocket, false);
                    Console.WriteLine(clientSocket.RemoteEndPoint.ToString() + "下线了");
                    return;
                }
                // Only the bytes actually read are kept, so a reply split across reads stays in
                // rev until it is complete.
                rev.AddRange(bytes.Take(length));
                // 按功能码和字节数切出整帧应答，每帧对应一个已发送的寄存器
                while (rev.Count >= 3 && rev.Count >= (length = rev[1] == 0x03 ? rev[2] + 5 : rev[1] == 0x10 ? 8 : rev[1] > 0x80 ? 5 : rev.Count))
                {
                    // length now holds the frame size taken from the header. Function 0x03 gives
                    // byte count + 5 (address, function, count, two CRC bytes), so count 4 gives
                    // 9; 0x10 gives 8; an exception code above 0x80 gives 5. Any other code takes
                    // the whole buffer. The loop waits while fewer bytes than that have arrived.
                    bytes = rev.GetRange(0, length).ToArray();
                    rev.RemoveRange(0, length);
                    // One queued address is consumed per frame, before the CRC check. A corrupt,
                    // write or exception frame therefore still uses up its slot, and later frames
                    // stay paired in order. With no queue yet (before Main's first round for this
                    // socket) or an empty one, the key is -1.
                    int key = SendKeyDic.TryGetValue(clientSocket, out ConcurrentQueue<int> sentKeys) && sentKeys.TryDequeue(out int sent) ? sent : -1;

                  // The text has no spaces after the Replace, e.g. "010302000A" followed by the
                  // four CRC digits, which are low byte first in the same form CRCForModbus
                  // returns.
                  string message=  ToolKit.byteArrayToHexString(bytes, length);
                  string revMessage= message.Replace(" ", "");
                    sbData.Clear();
                    sbCrc.Clear();

                    for (int i = 0; i < revMessage.Length - 4; i++)
                    {
                        sbData.Append(revMessage[i]);
                    }

                    for (int i = revMessage.Length - 4; i < revMessage.Length; i++)
                    {
                        sbCrc.Append(revMessage[i]);
                    }
                    // Recomputing over everything except the CRC digits must reproduce those
                    // digits exactly. ToolKit's hex is already uppercase, so ToUpper only aligns
                    // the comparison.
                    string checkMessage = CRC.CRCForModbus(sbData.ToString().ToUpper());

                    if (checkMessage != sbCrc.ToString().ToUpper())
                    {
                    log.Info("接收" + clientSocket.RemoteEndPoint?.ToString() + "数据校验失败: " + message);
                    Console.WriteLine("接收" + clientSocket.RemoteEndPoint?.ToString() + "数据校验失败: " + message);
                    // A failed frame is only logged, and the loop goes on with whatever remains in
                    // rev.
                    continue;
                    }
                    log.Info("接收到" + clientSocket.RemoteEndPoint?.ToString() + ": " + message);
                    // JudgmentFunction gets the space-free hex text, which is what its character
                    // offsets assume.
                    JudgmentFunction(revMessage, key);
                }
            }
        }

        /// <summary>
        /// Registers (isAdd) or unregisters one client in both online collections, and removal also
        /// drops its SendKeyDic queue. TryAdd leaves an existing entry for the same endpoint text
        /// unchanged. Any exception is printed rather than thrown, so the caller carries on.
        /// </summary>
        private static void addOnLine(string clientIp, Socket clientSocket, bool isAdd)
        {
            try
            {
                if (isAdd)
                {
                    lock (idOnLine) idOnLine.Add(clientIp);
                    OnLineDic.TryAdd(clientIp, clientSocket);
                }
                else
                {
                    lock (idOnLine) idOnLine.Remove(clientIp);
                    OnLineDic.TryRemove(clientIp, out _);
                    SendKeyDic.TryRemove(clientSocket, out _);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("更新在线用户异常:" + ex.Message);
            }
        }
        /// <summary>
        /// 判断功能类型
        /// </summary>
        /// <param name="message"></param>
        public static void JudgmentFunction(string message, int sendKey)
        {
            try
            {
                // Characters 2-3 of the hex text are the function code byte; characters 4-7 are
                // read as a register address for replies that are not reads.
                string Function = message[2].ToString() + message[3].ToString();
                StringBuilder sb = new StringBuilder("");
                for (int i = 4; i < 8; i++)
                {
                    sb.Append(message[i]);
                }
                // Read replies carry no address, so they use the key paired in ReceiveMsg. Other
                // replies parse characters 4-7 through hexStr2Str, which joins each byte's decimal
                // value, e.g. "0012" → "018" → 18.
                int key = Function == "03" ? sendKey : int.Parse(ToolKit.hexStr2Str(sb.ToString().Trim()));
                if (Function == "03")
                {
                    //判断取寄存器类型是否存在
                    if (!RegisterType.ContainsKey(key))
                        return;
                    if(RegisterType[key][2][1] == 'n')
                        return;

                    readData(message, key);
                    

                   }
                else if (Function == "10")
                {
                    //判断取寄存器类型是否存在
                    if (!RegisterType.ContainsKey(key))
                        return;
                    // Write (0x10) replies are only checked and nothing more is done with them;
                    // exception replies match neither branch and are ignored.
                    if(RegisterType[key][2][0]=='n')
                        return;

                }
              

            }
            catch (Exception ex)
            {
                // Index and parse errors from short or malformed text arrive here and are only
                // printed.
                Console.WriteLine("判断功能类型异常:" + ex.Message);
            }

        }

        /// <summary>
        /// 获取读取寄存器的数据
        /// </summary>
        /// <param name="devAdd"></param>
        /// <param name="code"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static byte[] ReadKeepRegisters(byte devAdd, byte code, ushort start, ushort length)
        {
            // Builds an 8-byte read request: address, function, start and count as big-endian byte
            // pairs, then the CRC. For example, (1, 3, 0, 1) gives 01 03 00 00 00 01 84 0A.
            List<byte> keepRegisters = new List<byte>();
            keepRegisters.Add(devAdd);
            keepRegisters.Add(code);
            keepRegisters.Add((byte)(start / 256));
            keepRegisters.Add((byte)(start % 256));
            keepRegisters.Add((byte)(length / 256));
            keepRegisters.Add((byte)(length % 256));
            byte[] cmdBytes = ToolKit.listToBytes(keepRegisters);
            string keepCmd = CRC.CRCForModbus(ToolKit.byteArrayToHexString(cmdBytes));
            // keepCmd is already low-byte-first text such as "840A". stringToByteArray splits it
            // into {0x84, 0x0A}, so appending [0] then [1] puts the CRC in Modbus order.
            keepRegisters.Add(ToolKit.stringToByteArray(keepCmd)[0]);
            keepRegisters.Add(ToolKit.stringToByteArray(keepCmd)[1]);
            return ToolKit.listToBytes(keepRegisters);
        }

        /// <summary>
        /// 读取命令
        /// </summary>
        /// <param name="message"></param>
        public static void readData(string message,int key)
        {
            try
            {
                // Characters 4-5 are the reply's byte count, e.g. "04" → 4, so the value spans the
                // next 8 hex digits.
                string hexLength = message[4].ToString() + message[5].ToString();
                int length = int.Parse(ToolKit.hexStr2Str(hexLength));
                StringBuilder valueData = new StringBuilder("");
                for (int i = 6; i < 6 + length * 2; i++)
                {
                    valueData.Append(message[i]);
                }

                // The register bytes are read as one big-endian number, e.g. "0001E240" → 123456.
                // The table type then decides the cast and therefore which analysisUnit overload
                // prints it.
                Int64 number = Convert.ToInt64(valueData.ToString().Trim(), 16);

                string type = RegisterType[key][1].ToLower();
                if (type == "ulong")
                {
                    analysisUnit(RegisterType[key][0], (ulong)number);
                }
                else
                {
                    analysisUnit(RegisterType[key][0], (uint)number);
                }


            }
            catch (Exception ex)
            {
                // A message too short for its byte count, or digits that don't parse, are printed
                // here instead of thrown.
                Console.WriteLine("读取命令异常:" + ex.Message);

            }
        }


        /// <summary>
        /// 解析单位
        /// </summary>
        /// <param name="name"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public static void analysisUnit(string name, uint number)
        {
            
            // Prints one decoded value chosen by display name. A name not handled here prints
            // nothing, and so does a coded value outside its listed cases.
            if (name == "供水温度")
            {
                Console.WriteLine(name + ":" + number.ToString() + "℃");
            }
            else if (name == "回水温度")
            {
                Console.WriteLine(name + ":" + number.ToString() + "℃");
            }
            else if (name == "采样值")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "累计流量小数")
            {
                // Fraction registers are printed as "0." followed by the raw number, e.g. 25 →
                // "0.25" and 5 → "0.5".
                Console.WriteLine(name + ":0." + number.ToString());
            }
            else if (name == "正累计流量小数")
            {
                Console.WriteLine(name + ":0." + number.ToString());
            }
            else if (name == "负累计流量小数")
            {
                Console.WriteLine(name + ":0." + number.ToString());
            }

            else if (name == "修改版本号")
            {
                Console.WriteLine(name + ":" + number.ToString() );
               
            }
            else if (name == "语言")
            {
                if (number == 0)
                    Console.WriteLine(name + ":中文");
                else if(number == 1)
                    Console.WriteLine(name + ":英文");
            }
            else if (name == "表地址")
            {
                Console.WriteLine(name + ":" + number.ToString() );
 
            }
            else if (name == "仪表通讯速度")
            {
                // Besides printing the speed, each known code resets TRAS, which Main reads at its
                // next round. The values scale inversely with the speed, e.g. 2400 → 13.124999 and
                // 4800 → 6.5624995. Codes above 8 leave TRAS unchanged.
                if (number == 0)
                {
                    Console.WriteLine(name + ":300");
                    TRAS = 104.99999f;
                }
                else if (number == 1)
                {
                    Console.WriteLine(name + ":2400");
                    TRAS = 13.124999f;
                }
                else if (number == 2)
                {
                    Console.WriteLine(name + ":14400");
                    TRAS = 2.1875f;
                }
                else if (number == 3)
                {
                    Console.WriteLine(name + ":600");
                    TRAS = 52.499996f;
                }
                else if (number == 4)
                {
                    Console.WriteLine(name + ":4800");
                    TRAS = 6.5624995f;
                }
                else if (number == 5)
                {
                    Console.WriteLine(name + ":19200");
                    TRAS = 1.6406249f;
                }
                else if (number == 6)
                {
                    Console.WriteLine(name + ":1200");
                    TRAS = 26.249998f;
                }
                else if (number == 7)
                {
                    Console.WriteLine(name + ":9600");
                    TRAS = 3.2812498f;
                }
                else if (number == 8)
                {
                    Console.WriteLine(name + ":38400");
                    TRAS = 0.82031244f;
                }

            }
            else if (name == "修改口径")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "流量单位")
            {
                if (number == 0)
                    Console.WriteLine(name + ":L/H");
                else if (number == 1)
                    Console.WriteLine(name + ":L/M");
                else if (number == 2)
                    Console.WriteLine(name + ":L/S");
                else if (number == 3)
                    Console.WriteLine(name + ":M³/H");
                else if (number == 4)
                    Console.WriteLine(name + ":M³/M");
                else if (number == 5)
                    Console.WriteLine(name + ":M³/S");
                
            }
            else if (name == "流量积算单位")
            {
                if (number == 0)
                    Console.WriteLine(name + ":0.001L");
                else if (number == 1)
                    Console.WriteLine(name + ":0.001M³");
                else if (number == 2)
                    Console.WriteLine(name + ":0.01L");
                else if (number == 3)
                    Console.WriteLine(name + ":0.1L");
                else if (number == 4)
                    Console.WriteLine(name + ":1L");
                else if (number == 5)
                    Console.WriteLine(name + ":0.01M³");
                else if (number == 6)
                    Console.WriteLine(name + ":0.1M³");
                else if (number == 7)
                    Console.WriteLine(name + ":1M³");
                

            }
            else if (name == "零点采样值")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "仪表系数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "热量系数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "供水温度系数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "回水温度系数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "小信号切除点")
            {
                Console.WriteLine(name + ":" + number.ToString());

            }
            else if (name == "修改脉冲单位")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "允许切除显示")
            {
                if (number == 0)
                    Console.WriteLine(name + ":允许");
                else if (number == 1)
                    Console.WriteLine(name + ":禁止");
            }
            else if (name == "反向输出允许")
            {
                if (number == 0)
                    Console.WriteLine(name + ":允许");
                else if (number == 1)
                    Console.WriteLine(name + ":禁止");
            }
            else if (name == "电流输出类型")
            {
                if (number == 0)
                    Console.WriteLine(name + ":0~10mA");
                else if (number == 1)
                    Console.WriteLine(name + ":4~20mA");
            }

            else if (name == "脉冲输出方式")
            {
                if (number == 0)
                    Console.WriteLine(name + ":频率");
                else if (number == 1)
                    Console.WriteLine(name + ":脉冲");

            }
            else if (name == "频率输出范围")
            {
                Console.WriteLine(name + ":" + number.ToString());

            }
            else if (name == "空管报警允许")
            {
                if (number == 0)
                    Console.WriteLine(name + ":允许");
                else if (number == 1)
                    Console.WriteLine(name + ":禁止");
            }
            else if (name == "空管报警阈值")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "上限报警允许")
            {
                if (number == 0)
                    Console.WriteLine(name + ":允许");
                else if (number == 1)
                    Console.WriteLine(name + ":禁止");
            }
            else if (name == "上限报警数值")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }               
            else if (name == "下限报警允许")
            {
                if (number == 0)
                    Console.WriteLine(name + ":允许");
                else if (number == 1)
                    Console.WriteLine(name + ":禁止");
            }
            else if (name == "下限报警数值")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "励磁报警允许")
            {
                if (number == 0)
                    Console.WriteLine(name + ":允许");
                else if (number == 1)
                    Console.WriteLine(name + ":禁止");
            }
            else if (name == "传感器系数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "预留")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "空管采样值")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }

            else if (name == "报警信息")
            {
                // Only the single values 1, 2, 4 and 8 print. Any other value, including a
                // combination such as 3, prints nothing.
                if (number == 1)
                    Console.WriteLine(name + ":瞬时流量单位选择错误");
                else if (number == 2)
                    Console.WriteLine(name + ":空管");
                else if (number == 4)
                    Console.WriteLine(name + ":下限报警");
                else if (number == 8)
                    Console.WriteLine(name + ":上限报警");
            }
            else if (name == "电流零点修正")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "电流满度修正")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "仪表量程设置")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "测量阻尼时间")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "流量方向选择项")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "累计热量小数")
            {

                Console.WriteLine(name + ":0." + number.ToString());
            }
            else if (name == "累计冷量小数")
            {
                Console.WriteLine(name + ":0." + number.ToString());
            }

        }

        /// <summary>
        /// 解析单位
        /// </summary>
        /// <param name="name"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public static void analysisUnit(string name, ulong number)
          {
            // Handles the two-register values that readData casts to ulong; unmatched names print
            // nothing.
            if (name == "瞬时流量")
            {
                // Integer division drops the remainder, e.g. 12345 → 12.
                number = number / 1000;
                Console.WriteLine(name + ":" + number.ToString() + "m³/h");
            }
            else if (name == "累计流量整数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "正累计流量整数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            else if (name == "负累计流量整数")
            {
                Console.WriteLine(name + ":" + number.ToString());
            }
            
            else if (name == "瞬时热量")
            {
                Console.WriteLine(name + ":" + number.ToString() + "KJ/h");
            }
            else if (name == "累计热量整数")
            {

                Console.WriteLine(name + ":" + number.ToString());
            }

            else if (name == "累计冷量整数")
            {
                Console.WriteLine(name + ":" + number.ToString() );
            }

        }
    }

}
