/*
 * Runs a TCP server that polls connected meters using Modbus-style frames. Main builds a register
 * table and starts the listener, then every loopTime seconds sends each client one read request
 * (function 0x03) per table entry. A receive task for each client rebuilds whole reply frames from
 * the byte stream and checks each frame's CRC. Because read replies carry no register address,
 * each frame is paired with the oldest unanswered key in SendKeyDic. JudgmentFunction passes
 * matched read replies to readData, which extracts the value and prints it through the
 * analysisUnit overload that fits the table's data type. The polling loop, the accept loop and the
 * receive tasks share static collections, and addOnLine keeps those collections in step.
 */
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
using log4net;
using log4net.Config;

class MagnetServer
{
    /// <summary>
    /// Main assigns this after configuring log4net and before any other method runs, so it is null
    /// until then; Main and ReceiveMsg both log through it.
    /// </summary>
    private static ILog log;

    /// <summary>
    /// Each member's value is the starting register address sent in a read request, and the gaps
    /// follow the register counts in RegisterType. For example, 瞬时流量 at 0 spans registers 0 and 1,
    /// so 供水温度 starts at 2; 瞬时热量 at 14 spans 14–15, so 修改版本号 is 16. The member names are also the
    /// labels that analysisUnit matches on.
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
        表地址 = 18,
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
        累计冷量小数 = 56
    }

    // 用来保存连接用户的对象的   key为用户的ip   value为用户的连接对象
    public static List<string> idOnLine = new List<string>();
    /// <summary>
    /// Keyed by RemoteEndPoint.ToString(), which is address plus port, so two connections from one
    /// host get separate entries. TryAdd on a repeated key keeps the first socket. Main enumerates
    /// Values while other threads add and remove entries, and ConcurrentDictionary enumeration does
    /// not throw on such changes.
    /// </summary>
    public static ConcurrentDictionary<string, Socket> OnLineDic = new ConcurrentDictionary<string, Socket>();
    // 每个仪表已发送、待应答的寄存器，按发送顺序
    public static ConcurrentDictionary<Socket, ConcurrentQueue<int>> SendKeyDic = new ConcurrentDictionary<Socket, ConcurrentQueue<int>>();

    /// <summary>
    /// Bound and listening only after init succeeds, and null if it fails. ListenConnection is its
    /// only user.
    /// </summary>
    public static Socket serverSocket;

    public static Encoding encoding = Encoding.Default;

    /// <summary>
    /// Seconds between polling rounds; Main multiplies it by 1000 for Thread.Sleep.
    /// </summary>
    public static int loopTime = 10; 

    // 类型定义字典  1.0版  
    // 需要被发送的类型  类型名称  数据类型  类型读写（前：读 后：写）需要操作的寄存器数目
    public static Dictionary<int, string[]> RegisterType;
    /// <summary>
    /// Fills RegisterType once; the null check turns later calls into no-ops. Each value is {name,
    /// data type, two-character flag string, register count}. The name is the enum member's text,
    /// "ulong" entries span two registers and "uint" entries one, and the count is the quantity
    /// Main writes into the read request. GetHashCode on an int-backed enum returns its integer
    /// value, so every key equals a register address. Main calls this before init, so the table
    /// exists before any receive task can read it.
    /// </summary>
    public static void AddDictionary()
    {
        if (RegisterType == null)
        {
            RegisterType = new Dictionary<int, string[]>();
            // JudgmentFunction checks the second flag character for 0x03 replies and the first for
            // 0x10 replies, and an 'n' in the checked position drops the reply. So "ny" still lets
            // read replies through.
            RegisterType.Add(qRegisterType.瞬时流量.GetHashCode(), new string[] { qRegisterType.瞬时流量.ToString(), "ulong", "ny", "2" });
            RegisterType.Add(qRegisterType.供水温度.GetHashCode(), new string[] { qRegisterType.供水温度.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.回水温度.GetHashCode(), new string[] { qRegisterType.回水温度.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.采样值.GetHashCode(), new string[] { qRegisterType.采样值.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.累计流量整数.GetHashCode(), new string[] { qRegisterType.累计流量整数.ToString(), "ulong", "ny", "2" });
            RegisterType.Add(qRegisterType.累计流量小数.GetHashCode(), new string[] { qRegisterType.累计流量小数.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.正累计流量整数.GetHashCode(), new string[] { qRegisterType.正累计流量整数.ToString(), "ulong", "yy", "2" });
            RegisterType.Add(qRegisterType.正累计流量小数.GetHashCode(), new string[] { qRegisterType.正累计流量小数.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.负累计流量整数.GetHashCode(), new string[] { qRegisterType.负累计流量整数.ToString(), "ulong", "yy", "2" });
            RegisterType.Add(qRegisterType.负累计流量小数.GetHashCode(), new string[] { qRegisterType.负累计流量小数.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.瞬时热量.GetHashCode(), new string[] { qRegisterType.瞬时热量.ToString(), "ulong", "ny", "2" });
            RegisterType.Add(qRegisterType.修改版本号.GetHashCode(), new string[] { qRegisterType.修改版本号.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.语言.GetHashCode(), new string[] { qRegisterType.语言.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.表地址.GetHashCode(), new string[] { qRegisterType.表地址.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.仪表通讯速度.GetHashCode(), new string[] { qRegisterType.仪表通讯速度.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.修改口径.GetHashCode(), new string[] { qRegisterType.修改口径.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.流量单位.GetHashCode(), new string[] { qRegisterType.流量单位.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.流量积算单位.GetHashCode(), new string[] { qRegisterType.流量积算单位.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.零点采样值.GetHashCode(), new string[] { qRegisterType.零点采样值.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.仪表系数.GetHashCode(), new string[] { qRegisterType.仪表系数.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.热量系数.GetHashCode(), new string[] { qRegisterType.热量系数.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.供水温度系数.GetHashCode(), new string[] { qRegisterType.供水温度系数.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.回水温度系数.GetHashCode(), new string[] { qRegisterType.回水温度系数.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.小信号切除点.GetHashCode(), new string[] { qRegisterType.小信号切除点.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.修改脉冲单位.GetHashCode(), new string[] { qRegisterType.修改脉冲单位.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.允许切除显示.GetHashCode(), new string[] { qRegisterType.允许切除显示.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.反向输出允许.GetHashCode(), new string[] { qRegisterType.反向输出允许.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.电流输出类型.GetHashCode(), new string[] { qRegisterType.电流输出类型.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.脉冲输出方式.GetHashCode(), new string[] { qRegisterType.脉冲输出方式.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.频率输出范围.GetHashCode(), new string[] { qRegisterType.频率输出范围.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.空管报警允许.GetHashCode(), new string[] { qRegisterType.空管报警允许.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.空管报警阈值.GetHashCode(), new string[] { qRegisterType.空管报警阈值.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.上限报警允许.GetHashCode(), new string[] { qRegisterType.上限报警允许.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.上限报警数值.GetHashCode(), new string[] { qRegisterType.上限报警数值.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.下限报警允许.GetHashCode(), new string[] { qRegisterType.下限报警允许.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.下限报警数值.GetHashCode(), new string[] { qRegisterType.下限报警数值.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.励磁报警允许.GetHashCode(), new string[] { qRegisterType.励磁报警允许.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.传感器系数.GetHashCode(), new string[] { qRegisterType.传感器系数.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.预留.GetHashCode(), new string[] { qRegisterType.预留.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.空管采样值.GetHashCode(), new string[] { qRegisterType.空管采样值.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.报警信息.GetHashCode(), new string[] { qRegisterType.报警信息.ToString(), "uint", "ny", "1" });
            RegisterType.Add(qRegisterType.电流零点修正.GetHashCode(), new string[] { qRegisterType.电流零点修正.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.电流满度修正.GetHashCode(), new string[] { qRegisterType.电流满度修正.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.仪表量程设置.GetHashCode(), new string[] { qRegisterType.仪表量程设置.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.测量阻尼时间.GetHashCode(), new string[] { qRegisterType.测量阻尼时间.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.流量方向选择项.GetHashCode(), new string[] { qRegisterType.流量方向选择项.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.累计热量整数.GetHashCode(), new string[] { qRegisterType.累计热量整数.ToString(), "ulong", "yy", "2" });
            RegisterType.Add(qRegisterType.累计热量小数.GetHashCode(), new string[] { qRegisterType.累计热量小数.ToString(), "uint", "yy", "1" });
            RegisterType.Add(qRegisterType.累计冷量整数.GetHashCode(), new string[] { qRegisterType.累计冷量整数.ToString(), "ulong", "yy", "2" });
            RegisterType.Add(qRegisterType.累计冷量小数.GetHashCode(), new string[] { qRegisterType.累计冷量小数.ToString(), "uint", "yy", "1" });
        }
    }

    /// <summary>
    /// Loads the log4net configuration, builds the table and starts the listener, then polls
    /// forever on the main thread.
    /// </summary>
    static void Main(string[] args)
    {
        // 加载配置文件
        XmlConfigurator.Configure();
        log = LogManager.GetLogger("loginfo");
        AddDictionary();
        init();


        while (true)
        {
            // With no clients it rechecks every second. The first round therefore goes out at
            // least loopTime seconds after the first client appears.
            if (OnLineDic.Count == 0)
            {
                Thread.Sleep(1000);
                continue;
            }
            Thread.Sleep(1000 * loopTime);
            // Every request targets device address 1 with function 0x03, the code that ReceiveMsg
            // frames by its byte-count field.
            byte device = 1; //设备地址
            byte code = 0x03; //功能码
            // A socket gets a SendKeyDic entry only when this loop first reaches it. Until then
            // ReceiveMsg pairs every frame from that socket with -1.
            foreach (Socket clientSocket in OnLineDic.Values)
            {
                // 每轮重新对应，上一轮未应答的寄存器不再占位
                ConcurrentQueue<int> sentKeys = SendKeyDic[clientSocket] = new ConcurrentQueue<int>();
                // Requests go out back to back without waiting for replies. The order of enqueued
                // keys is the order in which ReceiveMsg expects replies, so each Enqueue must stay
                // paired with its Send.
                foreach (int key in RegisterType.Keys)
                {
                    ushort start = (ushort)key;
                    // The count comes from the table: 2 for "ulong" entries and 1 for the rest.
                    // For example, key 0 (瞬时流量) gives start 0 and length 2.
                    ushort length = ushort.Parse(RegisterType[key][3]);
                    byte[] writedata = ReadKeepRegisters(device, code, start, length);
                    log.Info("发送至" + clientSocket.RemoteEndPoint + ":  " + ToolKit.byteArrayToHexString(writedata));
                    Console.WriteLine(ToolKit.byteArrayToHexString(writedata));
                    // The key is enqueued before sending so it is already in the queue when the
                    // reply reaches the receive task.
                    sentKeys.Enqueue(key);
                    // 仪表已断开时不再发送，由接收线程将其下线
                    try { clientSocket.Send(writedata); } catch (SocketException) { break; }
                }
            }
        }
    }

    /// <summary>
    /// Binds to the ServerIP app setting on fixed port 12303 and hands accepting to a background
    /// task. Any failure here is printed and no accept loop starts: a missing setting, since
    /// IPAddress.Parse throws on null, an unparsable address, or a port already in use. Main then
    /// keeps waiting with no clients.
    /// </summary>
    public static void init()
    {
        try
        {
            string strIPAdress = System.Configuration.ConfigurationManager.AppSettings["ServerIP"];
            int port = 12303;
            serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Parse(strIPAdress), port);
            serverSocket.Bind(iPEndPoint);
            serverSocket.Listen(1000);

            Task.Run(() =>
            {
                ListenConnection();
            });
        }
        catch (Exception e)
        {
            Console.WriteLine("服务器初始化异常:" + e.Message);
        }


    }

    /// <summary>
    /// Blocks on Accept forever. Each accepted socket is added to OnLineDic before its receive task
    /// starts, so the polling loop can already see it when replies begin.
    /// </summary>
    private static void ListenConnection()
    {
        while (true)
        {
            Socket clientSocket = serverSocket.Accept();
            //将当前客户端的socket对象加入集合中进行保存
            string strIp = clientSocket.RemoteEndPoint.ToString();
            addOnLine(strIp, clientSocket, true);
            Console.WriteLine(clientSocket.RemoteEndPoint + "上线了");
            Task.Run(() => ReceiveMsg(clientSocket));

        }

    }

    /// <summary>
    /// 新线程 接收消息
    /// </summary>
    /// <param name="clientSocket"></param>
    private static void ReceiveMsg(Socket clientSocket)
    {
        // Runs one client's read loop until the peer closes or fails. rev carries bytes across
        // Receive calls because TCP can split a reply frame or join several.
        StringBuilder sbData = new StringBuilder("");
        StringBuilder sbCrc = new StringBuilder("");
        List<byte> rev = new List<byte>();// 尚未切成整帧的接收数据
        while (true)
        {
            //实例化一个内存 用来存储接收到的数据
            byte[] buffer = new byte[1024];
            //定义变量 用来 接收接收到的数据的字节数
            int length = -1;
            try
            {
                //通过接收到的数据的字节数 进行数据的解析判断客户端 是否已经退出. (异常判定)
                length = clientSocket.Receive(buffer);
            }
            catch (Exception)
            {
                // A failed Receive and a zero-byte read both unregister the client through
                // addOnLine, which also drops its key queue, and then end this task.
                addOnLine(clientSocket.RemoteEndPoint.ToString(), clientSocket, false);
                Console.WriteLine(clientSocket.RemoteEndPoint + "下线了");
                break;
            }

            // 0 证明下线了 异常时返回通过 不过却切换网络是 不会触发异常的
            if (length == 0)
            {
                addOnLine(clientSocket.RemoteEndPoint.ToString(), clientSocket, false);
                Console.WriteLine(clientSocket.RemoteEndPoint + "下线了");
                break;

            }
            // Only the bytes actually received are appended. After this, `length` is reused to
            // hold the size of the next frame.
            rev.AddRange(buffer.Take(length));
            // 按功能码和字节数切出整帧应答，每帧对应一个已发送的寄存器
            while (rev.Count >= 3 && rev.Count >= (length = rev[1] == 0x03 ? rev[2] + 5 : rev[1] == 0x10 ? 8 : rev[1] > 0x80 ? 5 : rev.Count))
            {
                // The frame size comes from the second byte. A 0x03 reply is address, function,
                // byte count, data and a two-byte CRC, so rev[2] + 5 bytes; 01 03 04 … gives 9. A
                // 0x10 reply is a fixed 8 bytes, and a function byte above 0x80 marks a 5-byte
                // exception reply. Any other value takes everything buffered as one frame. The
                // loop waits for 3 bytes so that rev[2] exists, and leaves a partial frame in rev
                // for the next Receive.
                buffer = rev.GetRange(0, length).ToArray();
                rev.RemoveRange(0, length);
                // Every cut frame consumes one queued key whether its CRC passes or not, which
                // keeps the pairing aligned with the requests. The key is -1 when the queue is
                // missing or empty, and JudgmentFunction then finds no such key in RegisterType.
                int key = SendKeyDic.TryGetValue(clientSocket, out ConcurrentQueue<int> sentKeys) && sentKeys.TryDequeue(out int sent) ? sent : -1;
                string message = ToolKit.byteArrayToHexString(buffer, length);
                // With the spaces stripped, each byte is exactly two hex characters, so positions
                // can be counted. The last four characters are the CRC, and everything before them
                // is what the CRC covers.
                string revMessage = message.Replace(" ", "");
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

                // Both sides are upper-cased so that hex letter case cannot cause a mismatch. A
                // failing frame is logged and dropped, and its key has already left the queue.
                if (CRC.CRCForModbus(sbData.ToString().ToUpper()) != sbCrc.ToString().ToUpper())
                {
                    log.Info("接收数据校验失败; " + clientSocket.RemoteEndPoint + ": " + message);
                    Console.WriteLine("接收数据校验失败: " + clientSocket.RemoteEndPoint + ": " + message);
                    continue;
                }
                else
                {
                    log.Info("接收到" + clientSocket.RemoteEndPoint + ": " + message);
                    // revMessage is passed instead of message because JudgmentFunction's character
                    // offsets assume no separators.
                    JudgmentFunction(revMessage, key);
                }

            }
        }
    }

    /// <summary>
    /// Updates the online registries together; with isAdd false it also drops the socket's
    /// pending-key queue. idOnLine is a plain List, so every access takes its lock. Errors are
    /// printed, not rethrown.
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
                // Main recreates a queue only for sockets still in OnLineDic, so a departed
                // client's queue is not rebuilt in later rounds.
                SendKeyDic.TryRemove(clientSocket, out _);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("更新在线用户异常:" + e.Message);
        }

    }

    /// <summary>
    /// Decides what a CRC-checked frame means by hex-character offsets in the space-free string,
    /// where characters 2–3 are the function code. For 03 the key is sendKey, because characters
    /// 4–5 of a read reply hold the byte count rather than an address. For other codes, characters
    /// 4–7 go through ToolKit.hexStr2Str and int.Parse to form the key. Codes other than 03 and 10,
    /// including exception replies, fall through with no action, and parse errors are caught and
    /// printed.
    /// </summary>
    public static void JudgmentFunction(string message, int sendKey)
    {
        //目的解析数据进如何功能
        try
        {
            string funcode = message[2].ToString() + message[3].ToString();
            StringBuilder sbQname = new StringBuilder("");
            for (int i = 4; i < 8; i++)
            {
                sbQname.Append(message[i]);
            }
            int key = funcode == "03" ? sendKey : int.Parse(ToolKit.hexStr2Str(sbQname.ToString().Trim()));
            if (funcode == "03")
            {
                // Every table entry has 'y' as its second flag character, so any registered key
                // reaches readData. A key of -1 or an unknown address stops here.
                if (RegisterType.ContainsKey(key) && RegisterType[key][2][1] != 'n')
                {
                    readData(message, key);
                }
            }
            else if (funcode == "10")
            {
                if (RegisterType.ContainsKey(key) && RegisterType[key][2][0] != 'n')
                {
                }
            }

        }
        catch (Exception e)
        {
            Console.WriteLine("判断功能类型异常:" + e.Message);
        }

    }

    /// <summary>
    /// 读指令
    /// </summary>
    /// <param name="devAdd">地址域</param>
    /// <param name="code">功能码</param>
    /// <param name="start">数据域(读取寄存器的起始地址)</param>
    /// <param name="length">数据域(读取寄存器的长度)</param>
    /// <returns></returns>
    public static byte[] ReadKeepRegisters(byte devAdd, byte code, UInt16 start, UInt16 length)
    {
        // Builds six bytes (address, function, start high/low, count high/low) and then appends
        // two CRC bytes. For example, device 1, code 3, start 5, length 2 gives 01 03 00 05 00 02
        // followed by the CRC. The CRC is computed over the hex text of those six bytes, and its
        // two bytes are appended in the order that CRC string gives them.
        List<byte> list = new List<byte>();
        list.Add(devAdd);
        list.Add(code);

        // Dividing by 256 and taking the remainder splits a ushort into its high and low bytes,
        // high byte first; start 300 becomes 0x01, 0x2C.
        list.Add((byte)(start / 256));
        list.Add((byte)(start % 256));

        list.Add((byte)(length / 256));
        list.Add((byte)(length % 256));

        byte[] bytes = ToolKit.listToBytes(list);

        string Crc = CRC.CRCForModbus(ToolKit.byteArrayToHexString(bytes));
        list.Add(ToolKit.stringToByteArray(Crc)[0]);
        list.Add(ToolKit.stringToByteArray(Crc)[1]);

        return ToolKit.listToBytes(list);
    }
    /// <summary>
    /// 读数据
    /// </summary>
    public static void readData(string message, int key)
    {
        try
        {
            //开始读第3个字节即可 数据地址域占用几了1个字节 指令和功能码占用一个字节  读出的字节数占用一个字节
            //有效数据位字节数
            string hexLength = message[4].ToString() + message[5].ToString();
            // Characters 4–5 are the reply's byte-count field, as the frame layout puts it after
            // address and function.
            int length = int.Parse(ToolKit.hexStr2Str(hexLength));
            StringBuilder valueData = new StringBuilder("");
            // The parsed count, taken as bytes, sets how many hex characters (two per byte) are
            // read starting at index 6. For example, a count of 4 reads "0000012C", which parses
            // as 300. A frame shorter than its count claims throws, and the catch below prints the
            // error.
            for (int i = 6; i < 6 + length * 2; i++)
            {
                valueData.Append(message[i]);
            }
            //解析出来的执行后值
            long regValue = Convert.ToInt64(valueData.ToString().Trim(), 16);
            // 获取数据类型定义 1：unsigned long  2：unsigned int
            string dataType = RegisterType[key][1].ToLower();
            // The table's data type picks the overload. "ulong" values pass through unchanged;
            // others are cast to uint, which keeps the low 32 bits of the long.
            if (dataType == "ulong")
            {
                analysisUnit(RegisterType[key][0], (ulong)regValue);
            }
            else
            {
                analysisUnit(RegisterType[key][0], (uint)regValue);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("读取命令异常:" + e.Message);
        }
    }

    /// <summary>
    /// 数据转换
    /// </summary>
    /// <param name="name"></param>
    /// <param name="number"></param>
    public static void analysisUnit(String name, uint number)
    {
        // Prints one register value with a label chosen by exact match on the table name; a name
        // with no branch prints nothing. Settings with coded values map each code to text, and
        // codes not listed print nothing.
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
            // The raw number is printed after "0.", so 25 prints 0.25 and 5 prints 0.5; leading
            // zeros in the stored fraction cannot appear.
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
            Console.WriteLine(name + ":" + number.ToString());
        }
        else if (name == "语言")
        {
            if (number == 0)
                Console.WriteLine(name + ":中文");
            else if (number == 1)
                Console.WriteLine(name + ":英文");
        }
        else if (name == "表地址")
        {
            Console.WriteLine(name + ":" + number.ToString());
        }
        else if (name == "仪表通讯速度")
        {
            // Maps a code to a baud rate. The codes do not follow rate order (3 gives 600, 6 gives
            // 1200), and codes above 8 print nothing.
            float stopBit;
            if (number == 0)
            {
                Console.WriteLine(name + ":300");
                stopBit = 37.5f;
            }
            else if (number == 1)
            {
                Console.WriteLine(name + ":2400");
                stopBit = 0;
            }
            else if (number == 2)
            {
                Console.WriteLine(name + ":14400");
                stopBit = 0;
            }
            else if (number == 3)
            {
                Console.WriteLine(name + ":600");
                stopBit = 12.5f;
            }
            else if (number == 4)
            {
                Console.WriteLine(name + ":4800");
                stopBit = 0;
            }
            else if (number == 5)
            {
                Console.WriteLine(name + ":19200");
                stopBit = 0;
            }
            else if (number == 6)
            {
                Console.WriteLine(name + ":1200");
                stopBit = 0;
            }
            else if (number == 7)
            {
                Console.WriteLine(name + ":9600");
                stopBit = 0;
            }
            else if (number == 8)
            {
                Console.WriteLine(name + ":38400");
                stopBit = 0;
            }
        }
        else if (name == "修改口径")
        {
            Console.WriteLine(name + ":" + number.ToString());
        }
        else if (name == "流量单位")
        {
            // Codes 0–5 each map to a unit; any other value prints nothing.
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

            // Codes 0–7 are not in order of size: 1 is 0.001M³ but 2 is 0.01L. Values above 7
            // print nothing.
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
            // Enable flags here use 0 for 允许 and 1 for 禁止; any other value prints nothing.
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
            // Only the exact values 1, 2, 4 and 8 are labelled; any other value, such as 3 or 6,
            // prints nothing.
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

    public static void analysisUnit(String name, ulong number)
    {
        // Covers the two-register values. 瞬时流量 is integer-divided by 1000 before printing, so
        // 12345 prints 12 m³/h with the fraction dropped; the other names print the raw value
        // unchanged.
        if (name == "瞬时流量")
        {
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
            Console.WriteLine(name + ":" + number.ToString());
        }
    }

}
