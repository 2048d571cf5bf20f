/*
 * Holds per-board key tables and descriptors, turns each registered descriptor into an onboard
 * keymap driver backed by a fresh MiscRyCore, and carries a self-test. Each model's Rows list five
 * numbers per key, which RyModel expands into slot, cell index and default cell value; the board
 * list finds its model by Id. SelfTest first compares packet bytes with hand-built frames and
 * probes the gate and value codec with good and bad input. It then validates every table and
 * drives MiscRyCore and MiscOnboard against FakeKb, a scripted keyboard that serves cells from the
 * same tables. It returns one message per failed check, so an empty list means all passed.
 */
namespace DeviceBattery;

// 腹灵 / 瓦尔基里的板载键位。每块板子一个描述符。
internal static class MiscRy
{
    // 每 5 个一组:槽号, 矩阵号, 后三个是键值。
    public static readonly Dictionary<string,RyModel> Models=new()
    {
        ["fl-air108"]=new(){Did=4112,Profiles=3,Cls="Ry6602_fl_k2509_3m_1k_1k",Rows=[
            0,0,0,41,0, 2,12,0,58,0, 3,18,0,59,0, 4,24,0,60,0, 5,30,0,61,0, 6,36,0,62,0, 7,42,0,63,0, 8,48,0,64,0, 9,54,0,65,0, 10,60,0,66,0, 11,66,0,67,0,
            12,72,0,68,0, 13,78,0,69,0, 14,84,0,70,0, 15,90,0,71,0, 16,96,0,72,0, 17,102,3,146,1, 18,108,3,226,0, 19,114,3,234,0,
            21,1,0,53,0, 22,7,0,30,0, 23,13,0,31,0, 24,19,0,32,0, 25,25,0,33,0, 26,31,0,34,0, 27,37,0,35,0, 28,43,0,36,0, 29,49,0,37,0, 30,55,0,38,0, 31,61,0,39,0, 32,67,0,45,0,
            33,73,0,46,0, 34,79,0,42,0, 35,85,0,73,0, 36,91,0,74,0, 37,97,0,75,0, 38,103,0,83,0, 39,109,0,84,0, 40,115,3,233,0,
            42,2,0,43,0, 43,8,0,20,0, 44,14,0,26,0, 45,20,0,8,0, 46,26,0,21,0, 47,32,0,23,0, 48,38,0,28,0, 49,44,0,24,0, 50,50,0,12,0, 51,56,0,18,0, 52,62,0,19,0,
            53,68,0,47,0, 54,74,0,48,0, 55,80,0,49,0, 56,86,0,76,0, 57,92,0,77,0, 58,98,0,78,0, 59,104,0,85,0, 60,110,0,86,0, 61,116,0,87,0,
            63,3,0,57,0, 64,9,0,4,0, 65,15,0,22,0, 66,21,0,7,0, 67,27,0,9,0, 68,33,0,10,0, 69,39,0,11,0, 70,45,0,13,0, 71,51,0,14,0, 72,57,0,15,0, 73,63,0,51,0,
            74,69,0,52,0, 76,81,0,40,0, 77,87,0,92,0, 78,93,0,93,0, 79,99,0,94,0, 80,105,0,95,0, 81,111,0,96,0, 82,117,0,97,0,
            84,4,0,225,0, 86,16,0,29,0, 87,22,0,27,0, 88,28,0,6,0, 89,34,0,25,0, 90,40,0,5,0, 91,46,0,17,0, 92,52,0,16,0, 93,58,0,54,0, 94,64,0,55,0, 95,70,0,56,0, 97,82,0,229,0,
            99,94,0,82,0, 101,106,0,89,0, 102,112,0,90,0, 103,118,0,91,0,
            105,5,0,224,0, 106,11,0,227,0, 107,17,0,226,0, 111,41,0,44,0, 115,65,0,230,0,
            116,71,10,0,0, 117,77,0,101,0, 118,83,0,228,0, 119,89,0,80,0, 120,95,0,81,0, 121,101,0,79,0, 122,107,0,98,0, 123,113,0,99,0, 124,119,0,88,0,
        ]},
        ["valkyrie-vk99v2"]=new(){Did=3907,Profiles=3,Cls="Ry6609_nbd_mk26002_vk_99_v2_3m_8k_8k",Rows=[
            0,0,0,41,0, 1,6,0,58,0, 2,12,0,59,0, 3,18,0,60,0, 4,24,0,61,0, 5,30,0,62,0, 6,36,0,63,0, 7,42,0,64,0, 8,48,0,65,0, 9,54,0,66,0, 10,60,0,67,0, 11,66,0,68,0,
            12,72,0,69,0, 13,78,0,76,0, 14,84,0,70,0, 15,90,0,74,0, 16,96,0,75,0, 17,102,0,78,0,
            21,1,0,53,0, 22,7,0,30,0, 23,13,0,31,0, 24,19,0,32,0, 25,25,0,33,0, 26,31,0,34,0, 27,37,0,35,0, 28,43,0,36,0, 29,49,0,37,0, 30,55,0,38,0, 31,61,0,39,0, 32,67,0,45,0,
            33,73,0,46,0, 34,79,0,42,0, 35,85,0,83,0, 36,91,0,84,0, 37,97,0,85,0, 38,103,0,86,0,
            42,2,0,43,0, 43,8,0,20,0, 44,14,0,26,0, 45,20,0,8,0, 46,26,0,21,0, 47,32,0,23,0, 48,38,0,28,0, 49,44,0,24,0, 50,50,0,12,0, 51,56,0,18,0, 52,62,0,19,0,
            53,68,0,47,0, 54,74,0,48,0, 55,80,0,49,0, 56,86,0,95,0, 57,92,0,96,0, 58,98,0,97,0, 59,104,0,87,0,
            63,3,0,57,0, 64,9,0,4,0, 65,15,0,22,0, 66,21,0,7,0, 67,27,0,9,0, 68,33,0,10,0, 69,39,0,11,0, 70,45,0,13,0, 71,51,0,14,0, 72,57,0,15,0, 73,63,0,51,0,
            74,69,0,52,0, 76,81,0,40,0, 77,87,0,92,0, 78,93,0,93,0, 79,99,0,94,0, 80,105,0,73,0,
            84,4,0,225,0, 86,16,0,29,0, 87,22,0,27,0, 88,28,0,6,0, 89,34,0,25,0, 90,40,0,5,0, 91,46,0,17,0, 92,52,0,16,0, 93,58,0,54,0, 94,64,0,55,0, 95,70,0,56,0,
            96,76,0,229,0, 97,82,0,82,0, 98,88,0,89,0, 99,94,0,90,0, 100,100,0,91,0,
            105,5,0,224,0, 106,11,0,227,0, 107,17,0,226,0, 111,41,0,44,0, 114,59,10,0,0,
            115,65,0,228,0, 117,77,0,80,0, 118,83,0,81,0, 119,89,0,79,0, 120,95,0,98,0, 121,101,0,99,0, 122,107,0,88,0,
        ]},
        ["valkyrie-vk99maxv2"]=new(){Did=3997,Profiles=4,Cls="Ry6609_nbd_mk25073_vk_mag87_max_3m_8k_8k",Rows=[
            0,0,0,41,0, 1,6,0,58,0, 2,12,0,59,0, 3,18,0,60,0, 4,24,0,61,0, 5,30,0,62,0, 6,36,0,63,0, 7,42,0,64,0, 8,48,0,65,0, 9,54,0,66,0, 10,60,0,67,0, 11,66,0,68,0,
            12,72,0,69,0, 13,78,0,76,0, 14,84,0,70,0, 15,90,0,74,0, 16,96,0,75,0, 17,102,0,78,0,
            21,1,0,53,0, 22,7,0,30,0, 23,13,0,31,0, 24,19,0,32,0, 25,25,0,33,0, 26,31,0,34,0, 27,37,0,35,0, 28,43,0,36,0, 29,49,0,37,0, 30,55,0,38,0, 31,61,0,39,0, 32,67,0,45,0,
            33,73,0,46,0, 34,79,0,42,0, 35,85,0,83,0, 36,91,0,84,0, 37,97,0,85,0, 38,103,0,86,0,
            42,2,0,43,0, 43,8,0,20,0, 44,14,0,26,0, 45,20,0,8,0, 46,26,0,21,0, 47,32,0,23,0, 48,38,0,28,0, 49,44,0,24,0, 50,50,0,12,0, 51,56,0,18,0, 52,62,0,19,0,
            53,68,0,47,0, 54,74,0,48,0, 55,80,0,49,0, 56,86,0,95,0, 57,92,0,96,0, 58,98,0,97,0, 59,104,0,87,0,
            63,3,0,57,0, 64,9,0,4,0, 65,15,0,22,0, 66,21,0,7,0, 67,27,0,9,0, 68,33,0,10,0, 69,39,0,11,0, 70,45,0,13,0, 71,51,0,14,0, 72,57,0,15,0, 73,63,0,51,0,
            74,69,0,52,0, 76,81,0,40,0, 77,87,0,92,0, 78,93,0,93,0, 79,99,0,94,0,
            84,4,0,225,0, 86,16,0,29,0, 87,22,0,27,0, 88,28,0,6,0, 89,34,0,25,0, 90,40,0,5,0, 91,46,0,17,0, 92,52,0,16,0, 93,58,0,54,0, 94,64,0,55,0, 95,70,0,56,0,
            96,76,0,229,0, 97,82,0,82,0, 98,88,0,89,0, 99,94,0,90,0, 100,100,0,91,0,
            105,5,0,224,0, 106,11,0,227,0, 107,17,0,226,0, 111,41,0,44,0, 114,59,10,0,0,
            115,65,0,228,0, 117,77,0,80,0, 118,83,0,81,0, 119,89,0,79,0, 120,95,0,98,0, 121,101,0,99,0, 122,107,0,88,0,
        ]},
        ["valkyrie-vk87v2"]=new(){Did=3276,Profiles=3,Cls="Ry6609_nbd_mk25073_3m_8k_8k",Rows=[
            0,0,0,41,0, 1,6,0,58,0, 2,12,0,59,0, 3,18,0,60,0, 4,24,0,61,0, 5,30,0,62,0, 6,36,0,63,0, 7,42,0,64,0, 8,48,0,65,0, 9,54,0,66,0, 10,60,0,67,0, 11,66,0,68,0,
            12,72,0,69,0, 14,84,0,70,0, 15,90,0,71,0, 16,96,0,72,0,
            21,1,0,53,0, 22,7,0,30,0, 23,13,0,31,0, 24,19,0,32,0, 25,25,0,33,0, 26,31,0,34,0, 27,37,0,35,0, 28,43,0,36,0, 29,49,0,37,0, 30,55,0,38,0, 31,61,0,39,0, 32,67,0,45,0,
            33,73,0,46,0, 34,79,0,42,0, 35,85,0,73,0, 36,91,0,74,0, 37,97,0,75,0,
            42,2,0,43,0, 43,8,0,20,0, 44,14,0,26,0, 45,20,0,8,0, 46,26,0,21,0, 47,32,0,23,0, 48,38,0,28,0, 49,44,0,24,0, 50,50,0,12,0, 51,56,0,18,0, 52,62,0,19,0,
            53,68,0,47,0, 54,74,0,48,0, 55,80,0,49,0, 56,86,0,76,0, 57,92,0,77,0, 58,98,0,78,0,
            63,3,0,57,0, 64,9,0,4,0, 65,15,0,22,0, 66,21,0,7,0, 67,27,0,9,0, 68,33,0,10,0, 69,39,0,11,0, 70,45,0,13,0, 71,51,0,14,0, 72,57,0,15,0, 73,63,0,51,0,
            74,69,0,52,0, 76,81,0,40,0,
            84,4,0,225,0, 86,16,0,29,0, 87,22,0,27,0, 88,28,0,6,0, 89,34,0,25,0, 90,40,0,5,0, 91,46,0,17,0, 92,52,0,16,0, 93,58,0,54,0, 94,64,0,55,0, 95,70,0,56,0,
            96,76,0,229,0, 99,94,0,82,0,
            105,5,0,224,0, 106,11,0,227,0, 107,17,0,226,0, 111,41,0,44,0, 115,65,0,230,0,
            116,71,10,0,0, 117,77,0,101,0, 118,83,0,228,0, 119,89,0,80,0, 120,95,0,81,0, 121,101,0,79,0,
        ]},
        ["valkyrie-vk87maxv2"]=new(){Did=3581,Profiles=3,Cls="Ry6609_nbd_mk25073_vk_3m_8k_8k",Rows=[
            0,0,0,41,0, 1,6,0,58,0, 2,12,0,59,0, 3,18,0,60,0, 4,24,0,61,0, 5,30,0,62,0, 6,36,0,63,0, 7,42,0,64,0, 8,48,0,65,0, 9,54,0,66,0, 10,60,0,67,0, 11,66,0,68,0,
            12,72,0,69,0, 14,84,0,70,0, 15,90,0,71,0, 16,96,0,72,0,
            21,1,0,53,0, 22,7,0,30,0, 23,13,0,31,0, 24,19,0,32,0, 25,25,0,33,0, 26,31,0,34,0, 27,37,0,35,0, 28,43,0,36,0, 29,49,0,37,0, 30,55,0,38,0, 31,61,0,39,0, 32,67,0,45,0,
            33,73,0,46,0, 34,79,0,42,0, 35,85,0,73,0, 36,91,0,74,0, 37,97,0,75,0,
            42,2,0,43,0, 43,8,0,20,0, 44,14,0,26,0, 45,20,0,8,0, 46,26,0,21,0, 47,32,0,23,0, 48,38,0,28,0, 49,44,0,24,0, 50,50,0,12,0, 51,56,0,18,0, 52,62,0,19,0,
            53,68,0,47,0, 54,74,0,48,0, 55,80,0,49,0, 56,86,0,76,0, 57,92,0,77,0, 58,98,0,78,0,
            63,3,0,57,0, 64,9,0,4,0, 65,15,0,22,0, 66,21,0,7,0, 67,27,0,9,0, 68,33,0,10,0, 69,39,0,11,0, 70,45,0,13,0, 71,51,0,14,0, 72,57,0,15,0, 73,63,0,51,0,
            74,69,0,52,0, 76,81,0,40,0,
            84,4,0,225,0, 86,16,0,29,0, 87,22,0,27,0, 88,28,0,6,0, 89,34,0,25,0, 90,40,0,5,0, 91,46,0,17,0, 92,52,0,16,0, 93,58,0,54,0, 94,64,0,55,0, 95,70,0,56,0,
            97,82,0,229,0, 99,94,0,82,0,
            105,5,0,224,0, 106,11,0,227,0, 107,17,0,226,0, 111,41,0,44,0, 115,65,0,230,0,
            116,71,10,0,0, 117,77,0,101,0, 118,83,0,228,0, 119,89,0,80,0, 120,95,0,81,0, 121,101,0,79,0,
        ]},
        ["valkyrie-vk75max"]=new(){Did=3247,Profiles=3,Cls="Ry6609_fengqi_x78_8k_8k_3m",Rows=[
            0,0,0,41,0, 1,6,0,58,0, 2,12,0,59,0, 3,18,0,60,0, 4,24,0,61,0, 5,30,0,62,0, 6,36,0,63,0, 7,42,0,64,0, 8,48,0,65,0, 9,54,0,66,0, 10,60,0,67,0, 11,66,0,68,0,
            12,72,0,69,0, 14,84,0,73,0,
            21,1,0,53,0, 22,7,0,30,0, 23,13,0,31,0, 24,19,0,32,0, 25,25,0,33,0, 26,31,0,34,0, 27,37,0,35,0, 28,43,0,36,0, 29,49,0,37,0, 30,55,0,38,0, 31,61,0,39,0, 32,67,0,45,0,
            33,73,0,46,0, 34,79,0,42,0, 35,85,0,76,0,
            42,2,0,43,0, 43,8,0,20,0, 44,14,0,26,0, 45,20,0,8,0, 46,26,0,21,0, 47,32,0,23,0, 48,38,0,28,0, 49,44,0,24,0, 50,50,0,12,0, 51,56,0,18,0, 52,62,0,19,0,
            53,68,0,47,0, 54,74,0,48,0, 55,80,0,49,0, 56,86,0,75,0,
            63,3,0,57,0, 64,9,0,4,0, 65,15,0,22,0, 66,21,0,7,0, 67,27,0,9,0, 68,33,0,10,0, 69,39,0,11,0, 70,45,0,13,0, 71,51,0,14,0, 72,57,0,15,0, 73,63,0,51,0,
            74,69,0,52,0, 76,81,0,40,0, 77,87,0,78,0,
            84,4,0,225,0, 86,16,0,29,0, 87,22,0,27,0, 88,28,0,6,0, 89,34,0,25,0, 90,40,0,5,0, 91,46,0,17,0, 92,52,0,16,0, 93,58,0,54,0, 94,64,0,55,0, 95,70,0,56,0,
            96,76,0,229,0, 97,82,0,82,0,
            105,5,0,224,0, 106,11,0,227,0, 107,17,0,226,0, 111,41,0,44,0, 115,65,10,0,0,
            116,71,0,228,0, 117,77,0,80,0, 118,83,0,81,0, 119,89,0,79,0,
        ]},
        ["valkyrie-vk75"]=new(){Did=4104,Profiles=3,Cls="Ry6602_nbd_mk26017_vk_75_air_3m_1k_1k_soc",Rows=[
            0,0,0,41,0, 1,6,0,58,0, 2,12,0,59,0, 3,18,0,60,0, 4,24,0,61,0, 5,30,0,62,0, 6,36,0,63,0, 7,42,0,64,0, 8,48,0,65,0, 9,54,0,66,0, 10,60,0,67,0, 11,66,0,68,0,
            12,72,0,69,0, 14,84,0,73,0,
            21,1,0,53,0, 22,7,0,30,0, 23,13,0,31,0, 24,19,0,32,0, 25,25,0,33,0, 26,31,0,34,0, 27,37,0,35,0, 28,43,0,36,0, 29,49,0,37,0, 30,55,0,38,0, 31,61,0,39,0, 32,67,0,45,0,
            33,73,0,46,0, 34,79,0,42,0, 35,85,0,76,0,
            42,2,0,43,0, 43,8,0,20,0, 44,14,0,26,0, 45,20,0,8,0, 46,26,0,21,0, 47,32,0,23,0, 48,38,0,28,0, 49,44,0,24,0, 50,50,0,12,0, 51,56,0,18,0, 52,62,0,19,0,
            53,68,0,47,0, 54,74,0,48,0, 55,80,0,49,0, 56,86,0,75,0,
            63,3,0,57,0, 64,9,0,4,0, 65,15,0,22,0, 66,21,0,7,0, 67,27,0,9,0, 68,33,0,10,0, 69,39,0,11,0, 70,45,0,13,0, 71,51,0,14,0, 72,57,0,15,0, 73,63,0,51,0,
            74,69,0,52,0, 76,81,0,40,0, 77,87,0,78,0,
            84,4,0,225,0, 86,16,0,29,0, 87,22,0,27,0, 88,28,0,6,0, 89,34,0,25,0, 90,40,0,5,0, 91,46,0,17,0, 92,52,0,16,0, 93,58,0,54,0, 94,64,0,55,0, 95,70,0,56,0,
            96,76,0,229,0, 97,82,0,82,0,
            105,5,0,224,0, 106,11,0,227,0, 107,17,0,226,0, 111,41,0,44,0, 115,65,10,0,0,
            116,71,0,228,0, 117,77,0,80,0, 118,83,0,81,0, 119,89,0,79,0,
        ]},
    };

    // 都还在实验级别。
    public static readonly MiscBoardInfo[] Boards =
    {
        Info("fl-air108"             ,"腹灵 Air108 B 版(实验)"      ,0x38a9,0x0017,pause:"fl-air108"
            ,conf:75,note:"只支持插线(B 版,Win 模式);用前先完全退出腹灵驱动。只改当前板载配置的基础层(Fn 层下一期);官方驱动会缓存旧键位,在官方驱动里点恢复默认 / 导入会覆盖这里改的"),
        Info("valkyrie-vk99v2"       ,"瓦尔基里 VK99 V2(实验)"    ,0x374a,0xa277,pause:"valkyrie-vk99v2"
            ,conf:70),
        Info("valkyrie-vk99maxv2"    ,"瓦尔基里 VK99 Max V2(实验)" ,0x374a,0xa280,pause:"valkyrie-vk99v2"
            ,conf:70),
        Info("valkyrie-vk87v2"       ,"瓦尔基里 VK87 V2(实验)"    ,0x374a,0xa267,pause:"valkyrie-vk87v2"
            ,conf:75),
        Info("valkyrie-vk87maxv2"    ,"瓦尔基里 VK87 Max V2(实验)" ,0x374a,0xa270,pause:"valkyrie-vk87maxv2"
            ,conf:75),
        Info("valkyrie-vk75max"      ,"瓦尔基里 VK75 Max(实验)"    ,0x374a,0xa250,pause:"valkyrie-vk75max"
            ,conf:75),
        Info("valkyrie-vk75"         ,"瓦尔基里 VK75(实验)"        ,0x374a,0xa283,pause:"valkyrie-vk75"
            ,conf:70),
    };

    /// <summary>
    /// Builds a descriptor with the HID usage page, usage and report size shared by every board
    /// here. Only a confidence of 55 or more marks a board Registered, which is what puts it into
    /// Drivers; every listed board passes 70 or 75.
    /// </summary>
    private static MiscBoardInfo Info(string id,string title,int vid,int pid,string pause,int conf,
        string note=NoteVk)
    {
        // Each board exposes only the base layer, and the single Pause entry comes from the
        // caller, so a board can name another board's id there.
        var b=new MiscBoardInfo{Id=id,Title=title,Vid=vid,Pid=pid,UsagePage=0xffff,Usage=0x2,
            MinReport=64,LayerNames=["基础层"],Pause=[pause],Note=note,Confidence=conf,
            Registered=conf>=55};
        return b;
    }

    /// <summary>
    /// Default note for boards that don't pass their own.
    /// </summary>
    const string NoteVk="只支持插线;用前先完全退出 Valkyrie 驱动和 vkhub 网页。"
        +"只改当前板载配置的基础层(Fn 层下一期);官方驱动会缓存旧键位,在官方驱动里点恢复默认 / 导入会覆盖这里改的";

    /// <summary>
    /// One driver per registered board; each gets a factory lambda, so every call builds a new
    /// MiscRyCore over the same descriptor.
    /// </summary>
    public static readonly IOnboardKeymapDriver[] Drivers=
        Boards.Where(b=>b.Registered).Select(b=>(IOnboardKeymapDriver)new MiscOnboard(b,
            ()=>new MiscRyCore(b))).ToArray();

    /// <summary>
    /// Test-only core whose Transport is the fake keyboard's Reply, so no HID device is opened,
    /// while every packet still goes through the gate in Xfer.
    /// </summary>
    private static MiscRyCore Core(MiscBoardInfo b,FakeKb kb)
        =>new(b){Transport=kb.Reply};
    /// <summary>
    /// Space-separated two-digit hex for failure messages; null prints as nil so a missing reply
    /// stays visible.
    /// </summary>
    private static string Hex(byte[]? a)=>a==null?"nil":string.Join(" ",a.Select(x=>x.ToString("X2")));

    // 64 字节报:头放在 0 起,数据放在 8 起。
    internal static byte[] Frame(byte[] head,byte[]? data=null)
    {
        // Unlike RyProto.Make, Frame computes no checksum: the expected frames carry the checksum
        // byte in their head by hand, so Make's checksum is what gets tested.
        var a=new byte[64];
        head.CopyTo(a,0);
        // Data starts at byte 8, after the seven command bytes and the checksum at byte 7.
        data?.CopyTo(a,8);
        return a;
    }

    /// <summary>
    /// Runs every check in sequence and collects failures instead of stopping at the first.
    /// </summary>
    public static List<string> SelfTest()
    {
        var bad=new List<string>();
        // A null reply counts as a mismatch and is logged as nil.
        void Expect(byte[]? got,byte[] want,string what)
        {
            if(got==null||!got.SequenceEqual(want)) bad.Add(what+":"+Hex(got));
        }
        // Throws and Fails differ only in delegate shape: one wraps calls that return a value, the
        // other calls with no result.
        static bool Throws(Func<object> f){try{f();return false;}catch{return true;}}
        static bool Fails(Action f){try{f();return false;}catch{return true;}}

        // —— 协议 ——
        Expect(RyProto.Info(),Frame(new byte[]{0x8f,0,0,0,0,0,0,112}),"8F");
        // Checksum worked through: 0x84 is 132 and the other six bytes are zero, so the byte is
        // 255 - 132 = 123; for 0x8F above it is 255 - 143 = 112.
        Expect(RyProto.Profile(),Frame(new byte[]{0x84,0,0,0,0,0,0,123}),"84");
        // For page l the sum is 0x8A + 0xFF + l = 393 + l, whose low byte is 137 + l, so the
        // checksum is 255 - (137 + l) = 118 - l.
        for(int l=0;l<8;l++)
            Expect(RyProto.ReadKeys(0,l,3),Frame(new byte[]{0x8a,0,0xff,(byte)l,0,0,0,(byte)(118-l)}),$"8A 页 {l}");
        // Same rule for Fn pages: 0x90 + 0xFF + n = 399 + n, low byte 143 + n, checksum 112 - n.
        for(int n=0;n<8;n++)
            Expect(RyProto.ReadFn(0,0,n,3),Frame(new byte[]{0x90,0,0,0xff,(byte)n,0,0,(byte)(112-n)}),$"90 页 {n}");
        Expect(RyProto.ReadKeys(0,5,3),Frame(new byte[]{0x8a,0,0xff,5,0,0,0,113}),"8A 页 5");
        // Macro 3 page 2: 0x8B + 3 + 2 = 144, so 255 - 144 = 111.
        Expect(RyProto.ReadMacro(3,2),Frame(new byte[]{0x8b,3,2,0,0,0,0,111}),"8B");

        RyModel air=Models["fl-air108"],vk99=Models["valkyrie-vk99v2"],
                vk99Max=Models["valkyrie-vk99maxv2"],vk75=Models["valkyrie-vk75"];
        // Shorthand that always writes against the first board's editable set with three profiles.
        byte[]? Write(int p,int cur,int m,byte[] v)=>RyProto.WriteKey(p,cur,m,v,air.Editable,3);

        // Write checksum: 0x0A + 83 + 0x01 = 94, so 255 - 94 = 161; the four value bytes go to
        // offset 8.
        Expect(RyProto.WriteKey(0,0,83,new byte[]{0,0,228,0},air.Editable,3),
            Frame(new byte[]{0x0a,0,83,0,0,1,0,161},new byte[]{0,0,228,0}),"0A 槽 83");
        // Cell 65: 10 + 65 + 1 = 76, so the checksum is 179.
        Expect(RyProto.WriteKey(0,0,65,new byte[]{0,0,104,0},vk99.Editable,3),
            Frame(new byte[]{0x0a,0,65,0,0,1,0,179},new byte[]{0,0,104,0}),"0A 槽 65");
        // Cell 71 is writable on this board but is the Fn cell on the first board (checked below),
        // so editability is per model.
        Expect(RyProto.WriteKey(0,0,71,new byte[]{0,0,228,0},vk75.Editable,3),
            Frame(new byte[]{0x0a,0,71,0,0,1,0,173},new byte[]{0,0,228,0}),"0A 槽 71");
        // Profile byte 1 lowers the checksum by one to 160, and a type 3 media value passes the
        // value check.
        Expect(RyProto.WriteKey(1,1,83,new byte[]{3,0,233,0},air.Editable,3),
            Frame(new byte[]{0x0a,1,83,0,0,1,0,160},new byte[]{3,0,233,0}),"0A 配置 1 媒体");

        // Out-of-range profile or page must yield null, while four profiles is still the accepted
        // maximum.
        if(RyProto.ReadKeys(3,0,3)!=null||RyProto.ReadKeys(0,8,3)!=null||RyProto.ReadKeys(3,0,4)==null)
            bad.Add("8A 越界没拦 / 4 配置被拦");
        // OS selector 2 and page 8 are both past their ranges.
        if(RyProto.ReadFn(2,0,0,3)!=null||RyProto.ReadFn(0,0,8,3)!=null) bad.Add("90 越界没拦");
        // Macros run 0–49 and pages 0–3 per macro.
        if(RyProto.ReadMacro(50,0)!=null||RyProto.ReadMacro(0,4)!=null) bad.Add("8B 越界没拦");
        // Profile 1 while the current profile is 0.
        if(Write(1,0,83,new byte[]{0,0,4,0})!=null) bad.Add("不是当前配置也能写");
        // Cell 71 holds the Fn default on this board, so it is outside Editable.
        if(Write(0,0,71,new byte[]{0,0,4,0})!=null) bad.Add("Fn 格能写");
        // 127 is inside the 128-cell range but absent from the table; 128 is past the range.
        if(Write(0,0,127,new byte[]{0,0,4,0})!=null||Write(0,0,128,new byte[]{0,0,4,0})!=null) bad.Add("表外格能写");
        // Each value fails ValidValue: types other than 0 and 3, a code outside IsHid, two
        // non-modifier keys, a repeated code, a media entry with byte 1 set or code 0, and a
        // 3-byte array.
        foreach(var v in new byte[][]{
            new byte[]{10,1,0,0},new byte[]{1,0,240,0},new byte[]{9,0,1,0},new byte[]{8,1,0,0},
            new byte[]{2,0,129,0},new byte[]{0,0,1,0},new byte[]{0,0,3,0},new byte[]{0,224,4,5},
            new byte[]{0,4,4,0},new byte[]{3,1,233,0},new byte[]{3,0,0,0},new byte[]{0,0,4}})
            if(Write(0,0,83,v)!=null) bad.Add("值黑名单漏了 "+Hex(v));

        // Each forbidden type byte is wrapped in a correctly checksummed packet, so only the
        // blacklist can reject it.
        foreach(byte t in RyProto.Forbidden)
            if(RyProto.Gate(RyProto.Make(new byte[]{t,0,0,0,0,0,0},null),3,0,air.Editable))
                bad.Add($"黑名单 {t:X2} 没拦");
        // Type bytes outside the whitelist must fail too, since Gate checks the whitelist as well
        // as the blacklist.
        foreach(byte v in new byte[]{0x87,0x89,0x85,0x02,0x14,0x80})
            if(RyProto.Gate(RyProto.Make(new byte[]{v},null),3,0,air.Editable))
                bad.Add($"白名单外 {v:X2} 没拦");
        var badSum=RyProto.Info();
        // Flipping the low bit of the checksum byte must be enough to reject.
        badSum[7]^=1;
        if(RyProto.Gate(badSum,3,0,air.Editable)) bad.Add("校验错没拦");
        var withData=RyProto.Info();
        // A read command must be zero from byte 8 on; byte 20 set breaks that.
        withData[20]=1;
        if(RyProto.Gate(withData,3,0,air.Editable)) bad.Add("读命令带数据没拦");
        var tail=RyProto.Make(new byte[]{0x0a,0,83,0,0,1,0},new byte[]{0,0,4,0});
        // Byte 13 sits past the four value bytes 8–11, which must be followed by zeros.
        tail[13]=1;
        if(RyProto.Gate(tail,3,0,air.Editable)) bad.Add("0A 数据区尾巴没拦");
        // 0xFF as the cell index is in no Editable set, and bytes 4 and 5 are also wrong for a
        // single-cell write.
        if(RyProto.Gate(RyProto.Make(new byte[]{0x0a,0,0xff,0,56,0,0},null),3,0,air.Editable)) bad.Add("整层 0A 没拦");
        // Byte 5 must be 0x01 in every write.
        if(RyProto.Gate(RyProto.Make(new byte[]{0x0a,0,83,0,0,0,0},new byte[]{0,0,4,0}),3,0,air.Editable)) bad.Add("提交位 0 没拦");
        // 63 bytes fails the exact-length check.
        if(RyProto.Gate(RyProto.Info().Take(63).ToArray(),3,0,air.Editable)) bad.Add("短包没拦");

        // —— 键值编解码 ——
        foreach(var (raw,key) in new (byte[],MKKey)[]{
            (new byte[]{0,0,4,0},MKKey.Key(4,0)),
            (new byte[]{0,225,47,0},MKKey.Key(47,2)),
            (new byte[]{0,224,225,41},MKKey.Key(41,3)),
            (new byte[]{0,0,227,15},MKKey.Key(15,8)),
            (new byte[]{0,0,228,0},new MKKey(16,16,0)),
            (new byte[]{3,0,233,0},MKKey.Media(233)),
            (new byte[]{3,0,146,1},MKKey.Media(402)),
            (new byte[4],MKKey.Disabled),
            (new byte[]{10,1,0,0},new MKKey(240,0,0)),
            (new byte[]{10,1,1,0},new MKKey(240,0,0)),
            (new byte[]{9,0,7,0},new MKKey(112,7,0)),
            (new byte[]{10,13,0,0},new MKKey(251,10,0)),
            (new byte[]{8,1,0,0},new MKKey(251,8,0)),
            (new byte[]{0,0,1,0},new MKKey(251,0,0)),
            (new byte[]{0,0,3,0},new MKKey(251,0,0)),
            (new byte[]{1,0,240,0},new MKKey(251,1,0)),
            (new byte[]{0,4,5,0},new MKKey(251,0,0)),
        })
        {
            // Decoding must give the expected MKKey exactly; the table pins each branch of ToMK,
            // including unknown types mapping to 0xFB with the type byte as first code.
            if(RyProto.ToMK(raw)!=key) bad.Add($"toMK {Hex(raw)} = {RyProto.ToMK(raw)}");
            // For keys MKKey reports as editable, passing the raw cell as old must give it back
            // unchanged, because FromMK returns old when it already decodes to the key.
            if(key.Editable)
            {
                var back=RyProto.FromMK(key,raw);
                if(back==null||!back.SequenceEqual(raw)) bad.Add("fromMK(toMK(x)) != x:"+Hex(raw));
            }
            // For the other keys the raw value fails ValidValue, so FromMK skips the old-value
            // shortcut and its switch has no branch for them.
            if(!key.Editable&&RyProto.FromMK(key,raw)!=null) bad.Add("特殊键 "+Hex(raw)+" 能编码");
        }

        // An old value that decodes to a different key forces FromMK to build fresh bytes.
        byte[] old={0,0,104,0};
        Expect(RyProto.FromMK(MKKey.Key(47,2),old),new byte[]{0,225,47,0},"Shift+[");
        Expect(RyProto.FromMK(MKKey.Key(41,3),old),new byte[]{0,224,225,41},"Ctrl+Shift+Esc");
        // Fresh encoding puts modifiers first, giving [0,227,15,0] where the table above stores
        // [0,0,227,15]; both decode alike, which is why FromMK keeps old bytes when they already
        // match.
        Expect(RyProto.FromMK(MKKey.Key(15,8),old),new byte[]{0,227,15,0},"Win+L 新写");
        Expect(RyProto.FromMK(new MKKey(16,16,0),old),new byte[]{0,0,228,0},"单独右 Ctrl");
        // A modifier passed as the plain key code is folded into the mask and written alone.
        Expect(RyProto.FromMK(MKKey.Key(228,0),old),new byte[]{0,0,228,0},"右 Ctrl 写成 HID");
        // Disabled encodes as all zeros.
        Expect(RyProto.FromMK(MKKey.Disabled,old),new byte[4],"禁用");
        Expect(RyProto.FromMK(MKKey.Media(233),old),new byte[]{3,0,233,0},"音量+");
        // Each must encode to null: more codes than three bytes hold, a code outside IsHid, an Fn
        // key and a zero media code.
        if(RyProto.FromMK(MKKey.Key(4,7),old)!=null||RyProto.FromMK(MKKey.Key(2,0),old)!=null
           ||RyProto.FromMK(new MKKey(240,0,0),old)!=null||RyProto.FromMK(MKKey.Media(0),old)!=null)
            bad.Add("编码没拦超过 3 个 / 非法 HID / Fn / 空媒体");

        // Round-trip corpus: the empty cell, every code IsHid accepts alone and after a modifier
        // in byte 1, the same codes in byte 3 after a modifier in byte 2, each modifier alone, and
        // a few media codes.
        var samples=new List<byte[]>{new byte[4]};
        for(int z=4;z<=164;z++)
        {
            samples.Add(new byte[]{0,0,(byte)z,0});
            samples.Add(new byte[]{0,225,(byte)z,0});
            samples.Add(new byte[]{0,0,227,(byte)z});
        }
        for(int z=224;z<=231;z++) samples.Add(new byte[]{0,0,(byte)z,0});
        // Media codes split little-endian into bytes 2 and 3, e.g. 387 becomes [3,0,131,1].
        foreach(int u in new[]{181,205,226,387,547}) samples.Add(new byte[]{3,0,(byte)(u&0xff),(byte)(u>>8)});
        foreach(var v in samples)
        {
            MKKey k=RyProto.ToMK(v);
            // Every sample must decode to an editable key and come back byte for byte.
            byte[]? back=k.Editable?RyProto.FromMK(k,v):null;
            if(back==null||!back.SequenceEqual(v)) bad.Add("来回不一致 "+Hex(v));
            // Encoding from a non-matching old value must also succeed and decode to the same key,
            // even where byte order differs from the sample.
            byte[]? fresh=RyProto.FromMK(k,old);
            if(fresh==null) bad.Add("可改格编不出 "+Hex(v));
            else if(RyProto.ToMK(fresh)!=k) bad.Add("新写的值解不回 "+Hex(v));
        }

        // —— 键表 ——
        foreach(var (name,m) in Models)
        {
            // Every table follows one layout rule: cell = slot % 21 * 6 + slot / 21, e.g. slot 17
            // gives 102 and slot 84 gives 4.
            foreach(var (slot,matrix,_) in m.Entries)
                if(matrix!=slot%21*6+slot/21) bad.Add($"{name} 槽 {slot} 矩阵号 {matrix} 不符公式");
            // Cell indexes must be unique and below 128, the number of cells a layer read returns.
            if(m.Entries.Select(e=>e.Item2).Distinct().Count()!=m.Entries.Length||m.Entries.Any(e=>e.Item2>=128))
                bad.Add(name+" 矩阵号重复 / 越界");
            // Exactly one Fn cell per board, and it must not be editable.
            if(m.FnMatrix.Count!=1||m.Editable.Overlaps(m.FnMatrix)) bad.Add(name+" Fn 格不对");
        }
        foreach(var (id,rctrl,fn) in new[]{("fl-air108",83,71),("valkyrie-vk99v2",65,59),("valkyrie-vk99maxv2",65,59),
                    ("valkyrie-vk87v2",83,71),("valkyrie-vk87maxv2",83,71),("valkyrie-vk75max",71,65),("valkyrie-vk75",71,65)})
        {
            if(!Models.TryGetValue(id,out var m)){bad.Add("缺 "+id);continue;}
            // FirstOrDefault over int? yields null when no cell holds that value, which fails the
            // comparison instead of matching cell 0.
            int? at=m.Entries.Where(e=>e.Item3.SequenceEqual(new byte[]{0,0,228,0})).Select(e=>(int?)e.Item2).FirstOrDefault();
            if(at!=rctrl||!m.FnMatrix.SetEquals(new[]{fn})) bad.Add(id+" 右 Ctrl / Fn 矩阵号不对");
        }
        // Spot checks: two slot-to-cell mappings, entry counts per table, and slot 80, which one
        // table maps to cell 105 and the other omits.
        if(air.Slots[0]!=0||air.Slots[17]!=102||air.Entries.Length!=108||vk99.Entries.Length!=99
           ||vk99Max.Entries.Length!=98||vk99Max.Slots.ContainsKey(80)||vk99.Slots[80]!=105)
            bad.Add($"键表条数 / 抽查不对(air {air.Entries.Length} vk99 {vk99.Entries.Length} max {vk99Max.Entries.Length})");
        // Seven boards with distinct ids, each title ending in the experimental marker, each id
        // present in Models, and no id containing the listed substrings or a slash.
        if(Boards.Length!=7||Boards.Select(b=>b.Id).Distinct().Count()!=7
           ||Boards.Any(b=>!b.Title.EndsWith("(实验)")||!Models.ContainsKey(b.Id)||b.Id.Contains("-factory")
                          ||b.Id.Contains("-before-")||b.Id.Contains('/')))
            bad.Add("板子表不对");
        // No two boards may share a vendor and product id pair.
        if(Boards.Select(b=>$"{b.Vid}:{b.Pid}").Distinct().Count()!=7) bad.Add("两块板子同一个 PID");

        // —— 假键盘 ——
        var b0=Boards[0];
        // Any exception from the fake-keyboard section is recorded as one failure instead of
        // ending the self-test.
        try
        {
            // Off 1 makes every reply start with a pad byte, exercising the offset ReadInfo
            // detects.
            foreach(int off in new[]{0,1})
            {
                var kb=new FakeKb(air){Off=off};
                var c=Core(b0,kb);
                // The fake 8F reply puts DID 4112 in bytes 1–2 (0x10, 0x10) and 19, 8 in bytes
                // 7–8, so firmware reads as 19 | 8 << 8 = 0x0813 and Info as [16,16,19,8].
                var probe=c.Probe();
                if(probe.Profiles!=3||probe.CurrentProfile!=0||!probe.LayerNames.SequenceEqual(new[]{"基础层"})
                   ||probe.Slots[0]!=0||probe.Firmware!="0813"||!probe.Info.SequenceEqual(new byte[]{16,16,19,8}))
                    bad.Add("probe 不对");
                var layer=c.ReadLayer(0,0);
                // Cell 83 and the Fn cell 71 must hold their table defaults.
                if(layer.Length!=128||!layer[83].SequenceEqual(new byte[]{0,0,228,0})||!layer[71].SequenceEqual(new byte[]{10,1,0,0}))
                    bad.Add($"读层不对 off {off}");
                var extra=c.ReadExtra();
                // Each Fn layer is 8 pages of 64 = 512 bytes and the macros 50 × 4 × 64 = 12800;
                // the fake returns all-zero Fn and macro pages, which Pages accepts because
                // repeated pages are refused only when nonzero.
                if(!extra.TryGetValue("fn-win-p0",out var fnWin)||fnWin.Length!=512
                   ||!extra.TryGetValue("fn-mac-p2",out var fnMac)||fnMac.Length!=512
                   ||!extra.TryGetValue("macros",out var macros)||macros.Length!=12800)
                    bad.Add("extra 不对 "+string.Join(",",extra.Keys));
                // Cleared so only this write's packets are counted.
                kb.Sent.Clear();
                c.Write(0,0,new Dictionary<int,byte[]>{[83]=new byte[]{0,0,104,0}},layer);
                // Cell 83's code byte is at 83 × 4 + 2 = 334; exactly one write packet must go
                // out, and it must be the last, since Write reads the current profile first.
                if(kb.Mem[0][334]!=104||kb.Sent.Count(s=>s[0]==0x0a)!=1
                   ||!kb.Sent.Last().Take(8).SequenceEqual(new byte[]{0x0a,0,83,0,0,1,0,161}))
                    bad.Add("写不对");
                var cur=c.ReadLayer(0,0);
                // Refused writes: another profile, the Fn cell, a value type Write won't send, and
                // layer 1; each throws before any packet is sent.
                if(!Fails(()=>c.Write(1,0,new Dictionary<int,byte[]>{[83]=new byte[]{0,0,4,0}},cur))) bad.Add("非当前配置写了");
                if(!Fails(()=>c.Write(0,0,new Dictionary<int,byte[]>{[71]=new byte[]{0,0,4,0}},cur))) bad.Add("Fn 格写了");
                if(!Fails(()=>c.Write(0,0,new Dictionary<int,byte[]>{[83]=new byte[]{8,1,0,0}},cur))) bad.Add("切配置值写了");
                if(!Fails(()=>c.Write(0,1,new Dictionary<int,byte[]>{[83]=new byte[]{0,0,4,0}},cur))) bad.Add("Fn 层写了");
                // No packet recorded since the clear may carry a blacklisted type byte.
                if(kb.Sent.Any(s=>RyProto.Forbidden.Contains(s[0]))) bad.Add("发了黑名单命令");
            }

            var kb1=new FakeKb(air);
            var c1=Core(b0,kb1);
            c1.Probe();
            // With StaleKeys the fake answers each 8A with its previous reply, here the 8F
            // separator, which Pages must refuse.
            kb1.StaleKeys=true;
            if(!Throws(()=>c1.ReadLayer(0,0))) bad.Add("回上一条没识别");
            kb1.StaleKeys=false;
            // A 40-byte page is shorter than the 64 bytes Page requires.
            kb1.ShortPage=true;
            if(!Throws(()=>c1.ReadLayer(0,0))) bad.Add("短包没识别");
            kb1.ShortPage=false;
            // Byte 20 is the type byte of cell 5; 119 is not in KnownTypes.
            kb1.Mem[0][20]=119;
            if(!Throws(()=>c1.ReadLayer(0,0))) bad.Add("未知类型没拦");

            // A DID other than the model's must make Probe refuse.
            var kb2=new FakeKb(air){Did=3980};
            if(!Throws(()=>Core(b0,kb2).Probe())) bad.Add("别的 DID 也认");

            var kb3=new FakeKb(air);
            // Replaces every nonzero code byte with 44 while keeping type bytes, so type checks
            // pass but almost no cell matches its default and the 60% check in ReadLayer must
            // refuse.
            for(int i=2;i<512;i+=4) kb3.Mem[0][i]=kb3.Mem[0][i]==0?(byte)0:(byte)44;
            var c3=Core(b0,kb3);
            c3.Probe();
            if(!Throws(()=>c3.ReadLayer(0,0))) bad.Add("错位没拦");

            // Current profile 1: the read and write go to profile 1, while profile 0 keeps its
            // default at byte 334.
            var kb4=new FakeKb(air){Cur=1};
            var c4=Core(b0,kb4);
            c4.Probe();
            var layer1=c4.ReadLayer(1,0);
            c4.Write(1,0,new Dictionary<int,byte[]>{[83]=new byte[]{0,0,104,0}},layer1);
            if(kb4.Mem[1][334]!=104||kb4.Mem[0][334]!=228) bad.Add("当前配置 1 写错位置");
        }catch(Exception x){bad.Add("假键盘:"+x.Message);}

        // —— 整套流程 ——
        string dir=Path.Combine(Path.GetTempPath(),"peldera-ry-selftest-"+Guid.NewGuid().ToString("N"));
        // Backups go to a throwaway directory for this run; finally clears the override and
        // deletes it, ignoring delete errors.
        OnboardBackups.DirOverride=dir;
        try
        {
            // Uses the four-profile board, so the factory backup covers more than three profiles.
            var kb=new FakeKb(vk99Max);
            var onboard=new MiscOnboard(Boards[2],()=>Core(Boards[2],kb));
            var factory=onboard.EnsureFactory(_=>{});
            // Nine extras are the eight Fn layers (four profiles × two OS selectors) plus the
            // macros.
            if(factory.Item1!=4||!factory.Item2||onboard.Factory()?.Extra.Count!=9)
                bad.Add($"原厂备份不对 {factory} extra {onboard.Factory()?.Extra.Count??-1}");
            var read=onboard.ReadAll(0,_=>{});
            // Slot whose table cell is 65; that cell's code byte is at 65 × 4 + 2 = 262.
            int slot=vk99Max.Slots.First(kv=>kv.Value==65).Key;
            var changes=new Dictionary<int,Dictionary<int,MKKey>>{[0]=new Dictionary<int,MKKey>{[slot]=MKKey.Key(104,0)}};
            var saved=onboard.Save(0,changes,read.Item2,_=>{});
            // One cell written and verified with no failures, and the fake's memory shows the new
            // code.
            if(saved.Written!=1||saved.Verified!=1||saved.Failures.Count!=0||kb.Mem[0][262]!=104)
                bad.Add($"保存不对 {saved.Written}/{saved.Verified} {string.Join(";",saved.Failures)}");
            var restored=onboard.RestoreFactory(_=>{});
            // Restoring the factory backup must put the default code back in the same byte and
            // count one write.
            if(kb.Mem[0][262]!=228||restored.Written!=1)
                bad.Add($"还原不对 {restored.Written} {string.Join(";",restored.Failures)}");
        }catch(Exception x){bad.Add("整套流程:"+x.Message);}
        finally{OnboardBackups.DirOverride=null;try{Directory.Delete(dir,true);}catch{}}
        return bad;
    }

    // 按键表模拟的键盘:记下发出的每一包,按命令回报。
    private sealed class FakeKb
    {
        /// <summary>
        /// Did and Profiles come from the model, Cur is the current profile reported by 84, and Off
        /// is how many zero bytes pad the front of each reply.
        /// </summary>
        public int Did,Profiles,Cur,Off;
        /// <summary>
        /// Mem holds one 512-byte base layer per profile; Fn holds two zeroed layers per profile,
        /// indexed profile × 2 + OS selector.
        /// </summary>
        public byte[][] Mem,Fn;
        /// <summary>
        /// StaleKeys answers 8A with the previous reply; ShortPage cuts 8A replies to 40 bytes.
        /// </summary>
        public bool StaleKeys,ShortPage;
        /// <summary>
        /// Previous reply, returned for writes and unknown commands.
        /// </summary>
        public byte[] Last=Array.Empty<byte>();
        /// <summary>
        /// Copy of every packet received, in order.
        /// </summary>
        public List<byte[]> Sent=new();

        public FakeKb(RyModel m)
        {
            Did=m.Did;
            Profiles=m.Profiles;
            var layer=new byte[512];
            // Each table default goes to its cell's four bytes; cells absent from the table stay
            // zero.
            foreach(var (_,matrix,value) in m.Entries) value.CopyTo(layer,matrix*4);
            // Each profile gets its own copy of the default layer.
            Mem=Enumerable.Range(0,m.Profiles).Select(_=>layer.ToArray()).ToArray();
            Fn=Enumerable.Range(0,m.Profiles*2).Select(_=>new byte[512]).ToArray();
        }

        public byte[] Reply(byte[] p)
        {
            // Copied so later changes to the caller's array don't alter the log.
            Sent.Add(p.ToArray());
            byte[] a=new byte[64];
            switch(p[0])
            {
                case 0x8f:
                    // DID little-endian in bytes 1–2 and firmware bytes in 7–8; byte 9 stays 0, so
                    // Probe never sees bootloader mode.
                    a[0]=0x8f;a[1]=(byte)(Did&0xff);a[2]=(byte)(Did>>8);a[7]=19;a[8]=8;
                    break;
                case 0x84:
                    a[0]=0x84;a[1]=(byte)Cur;
                    break;
                case 0x8a:
                    if(StaleKeys) return Last;
                    // Page p[3] of the profile in p[1].
                    a=Mem[p[1]].Skip(p[3]*64).Take(64).ToArray();
                    break;
                case 0x90:
                    // p[1] is the OS selector, p[2] the profile, p[4] the page.
                    a=Fn[p[2]*2+p[1]].Skip(p[4]*64).Take(64).ToArray();
                    break;
                // Macro reads return an all-zero page.
                case 0x8b:
                    break;
                case 0x0a:
                    // A write lands only if it names the current profile; the reply is the
                    // previous one, and Last is left as it was.
                    if(p[1]==Cur)
                        for(int i=0;i<4;i++) Mem[Cur][p[2]*4+i]=p[8+i];
                    return Last;
                default:
                    return Last;
            }
            // Truncation comes before padding, so a short reply still carries the pad bytes.
            if(ShortPage&&p[0]==0x8a) a=a.Take(40).ToArray();
            // Off zero bytes ahead of the reply.
            var reply=new byte[Off].Concat(a).ToArray();
            Last=reply;
            return reply;
        }
    }
}
