/*
 * Loads the current station's DVR records from the jksbb table and wraps the MStationLib SDK calls
 * for login, logout and recording search. GetDVR builds each DVR with SdkUserId -1. Login stores
 * the SDK user id and fills Channels from the text the SDK writes into a StringBuilder, and Logout
 * clears the channels and releases that id. Search needs a user id from a successful Login and
 * turns each returned line into a Video. Both parsers keep only lines containing '|' and split
 * them into fields, and the nested DVR, Channel and Video classes hold the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
namespace fenriFen
{
   public class DVRHelper
    {
        public List<DVR> GetDVR()
        {
            List<DVR> lst = new List<DVR>();
            // Only rows of the current AppState.StationId with sbId 17 are read, ordered by pxh,
            // so the returned list follows that column.
            string sql = string.Format("select id,ipdz,zh,mm,dkh,ObjectId,sbmc,ObjectId from jksbb where czId ={0} and sbId=17 order by pxh", AppState.StationId);
            // Each row passed to the callback becomes one DVR, so an empty result gives an empty
            // list.
            DatabaseHelper.DBAPI.QueryEach(sql, sr =>
                lst.Add(CreateOneDVR(sr))
                );
            return lst;
        }

        public bool Login(DVR dvr)
        {
            // Channels are cleared first so a repeated login replaces the list instead of
            // appending to it; after a failed login the list stays empty.
            dvr.Channels.Clear();
            StringBuilder sb = new StringBuilder(1000);
            // The SDK returns a user id and writes the channel listing into sb; a negative id
            // means failure and is still stored on the DVR.
            dvr.SdkUserId = MStationLib.DVRLogin(dvr.IP, dvr.Port, dvr.Account, dvr.Password, sb);
            if (dvr.SdkUserId >= 0)
            {
                // Lines without '|' are dropped, and each trimmed remaining line becomes one
                // Channel; e.g. "3|0|Gate|host:8000" gives index 3, offline, name Gate.
                List<string> ss = sb.ToString().Split('\n').ToList().FindAll(l => l.Contains('|'));
                ss.ForEach(line =>
                    dvr.Channels.Add(CreateOneChannel(line.Trim()))
                    );
                return true;
            }
            return false;
        }
        public void Logout(DVR dvr)
        {
            dvr.Channels.Clear();
            // Channels are cleared before the SDK logout; SdkUserId itself keeps its old value.
            MStationLib.DVRLogout(dvr.SdkUserId);
        }
        public List<Video> Search(Int32 userId, Int32 channel, DateTime begin, DateTime end)
        {
            List<Video> videos = new List<Video>();
            StringBuilder sb = new StringBuilder(1000);
            // On failure, or when no line contains '|', an empty list is returned rather than
            // null.
            var success = MStationLib.DVRFindVideos(userId, channel, begin, end, sb);
            if (success)
            {
                List<string> ss = sb.ToString().Split('\n').ToList().FindAll(l => l.Contains('|'));
                ss.ForEach(line =>
                    videos.Add(CreateOneVideo(line.Trim()))
                    );
            }
            return videos;
        }

        private DVR CreateOneDVR(MySqlDataReader sr)
        {
            DVR dvr = new DVR();
            // Convert.ToInt32 throws on an empty or non-numeric id or dkh, which ends GetDVR for
            // all rows.
            dvr.ID = Convert.ToInt32(sr["id"].ToString());
            dvr.Name = sr["sbmc"].ToString();
            dvr.IP = sr["ipdz"].ToString();
            dvr.Port =Convert.ToInt32( sr["dkh"].ToString());
            dvr.Account = sr["zh"].ToString();
            dvr.Password = sr["mm"].ToString();
            dvr.ObjectId = sr["ObjectId"].ToString();
            // -1 marks a DVR that is not logged in; Login overwrites it with the SDK id.
            dvr.SdkUserId = -1;
            return dvr;
        }
        private Channel CreateOneChannel(string line)
        {
            Channel ch = new Channel();
            string[] ss = line.Split('|');
            // Lines with fewer than four fields yield a Channel with default values instead of
            // throwing.
            if (ss.Length >= 4)
            {
                ch.Index = Convert.ToInt32(ss[0].Trim());
                ch.Online = ss[1].Trim() == "1";
                ch.Name = ss[2].Trim();
                ch.Address = ss[3].Trim();
                // The channel address is compared with each camera's "IpAddress:PortNo" text, and
                // the first match supplies JKSB_ID and JKSB_MC.
                var jksbb = AppState.CameraInfos.Find(c => $"{c.IpAddress}:{c.PortNo}" == ch.Address);
                if (jksbb != null)
                {
                    ch.JKSB_ID = jksbb.sxtId;
                    ch.JKSB_MC = jksbb.CameraName;
                }
                ch.DisplayName = jksbb != null ? $"{ch.Name}-{ch.JKSB_MC}" : ch.Name;
            }
            return ch;
        }
        private Video CreateOneVideo(string line)
        {
            Video video = new Video();
            string[] ss = line.Split('|');
            // Lines with fewer than six fields give a default Video; the fields are, in order,
            // lock flag, type code, size, file name, start time and stop time.
            if (ss.Length >= 6)
            {
                video.Locked = ss[0] == "1";
                video.FileType = Convert.ToInt32(ss[1]);
                video.FileTypeName = GetFileTypeName(video.FileType);
                video.FileSize = Convert.ToInt32(ss[2]);
                video.FileName = ss[3];
                // DateTime.Parse uses the current culture, so the SDK's time text must parse under
                // it or Search throws.
                video.StartTime = DateTime.Parse(ss[4]);
                video.StopTime = DateTime.Parse(ss[5]);
            }
            return video;
        }
        private string GetFileTypeName(int fileType)
        {
            // Maps the recording type codes 0 to 6 to display labels; any other code gives an
            // empty string.
            switch (fileType)
            {
                case 0:
                    return "定时录像";
                case 1:
                    return "移动侦测";
                case 2:
                    return "报警触发";
                case 3:
                    return "报警|移动侦测";
                case 4:
                    return "报警&移动侦测";
                case 5:
                    return "命令触发";
                case 6:
                    return "手动录像";
                default:
                    return "";
            }
        }
        public class DVR
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public string IP { get; set; }
            public int Port { get; set; }
            public string Account { get; set; }
            public string Password { get; set; }
            public string ObjectId { get; set; }
            /// <summary>
            /// 通道列表
            /// </summary>
            public List<Channel> Channels { get; set; } = new List<Channel>();

            /// <summary>
            /// Starts at -1 so a DVR built outside CreateOneDVR also reads as not logged in.
            /// </summary>
            public int SdkUserId { get; set; } = -1;
        }
        public class Channel
        {
            public int Index { get; set; }
            public bool Online { get; set; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string Address { get; set; }
            public string JKSB_ID { get; set; }
            public string  JKSB_MC { get; set; }
        }
        public class Video
        {
            public bool Locked { get; set; }
            public string FileName { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime StopTime { get; set; }
            public Int32 FileSize { get; set; }
            public Int32 FileType { get; set; }
            public string FileTypeName { get; set; }
        }
    }
}
