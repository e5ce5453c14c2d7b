-- Schema for fenriFen (MariaDB/MySQL), written from the SQL in 002_fenriFen/src.
-- Can be loaded again (IF NOT EXISTS, INSERT IGNORE). The server must run with lower_case_table_names=1
-- (the code spells jkLog/jklog and Roles/roles, and DataTranLib upper-cases table names).
SET NAMES utf8mb4;

-- 系统: users and roles
CREATE TABLE IF NOT EXISTS users (
  ID int AUTO_INCREMENT PRIMARY KEY,
  u_name varchar(50),
  userName varchar(50),
  u_pass varchar(32),
  u_role varchar(50),
  RoleID int,
  u_gnmk text,
  u_dwd int,
  u_cj int,
  u_gq int,
  u_cz int,
  bz varchar(255),
  settings varchar(1000)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS roles (
  ID int AUTO_INCREMENT PRIMARY KEY,
  RoleName varchar(50),
  gnmk text,
  bz varchar(255)
) DEFAULT CHARSET=utf8mb4;

-- 段 / 车间 / 工区 / 车站
CREATE TABLE IF NOT EXISTS sys_dwd (
  ID int AUTO_INCREMENT PRIMARY KEY,
  dwdmc varchar(100)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS sys_cj (
  ID int AUTO_INCREMENT PRIMARY KEY,
  did int,
  cjmc varchar(100)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS sys_gq (
  ID int AUTO_INCREMENT PRIMARY KEY,
  cid int,
  gqmc varchar(100)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS sys_cz (
  ID int AUTO_INCREMENT PRIMARY KEY,
  gId int,
  czmc varchar(100),
  tz_Path varchar(255)
) DEFAULT CHARSET=utf8mb4;

-- 设备类型 and 参数类型
CREATE TABLE IF NOT EXISTS whb_sb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbmc varchar(100),
  lx varchar(50),
  xynr_s varchar(255),
  xynr_f varchar(255),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS whb_cslx (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbId int,
  csmc varchar(100),
  csdw varchar(50),
  sz varchar(100),
  hsgz varchar(255),
  xsgz varchar(255),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

-- 报警条件: jcsbId is a comma-separated list of device IDs
CREATE TABLE IF NOT EXISTS bjtjb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  cslxId int,
  `MaxValue` decimal(10,2),
  `MinValue` decimal(10,2),
  type varchar(10),
  jcsbId varchar(1000),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

-- 监测设备 and their readings
CREATE TABLE IF NOT EXISTS jcsbb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbId int,
  sbmc varchar(100),
  wzmc varchar(100),
  fzmc varchar(100),
  ipdz varchar(50),
  tdh int,
  yxj int,
  ObjectId varchar(50),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS jcsb_recordtest (
  ID int AUTO_INCREMENT PRIMARY KEY,
  TestTime datetime,
  jcsbId int,
  ViewStatus int,
  DisposeStatus int,
  TestTypeId int,
  PoliceRankID int,
  IsSend int,
  sz1 decimal(10,2),
  MAX_sz1 decimal(10,2),
  MIN_sz1 decimal(10,2),
  sz2 decimal(10,2),
  MAX_sz2 decimal(10,2),
  MIN_sz2 decimal(10,2),
  PoliceDetails varchar(500),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS jscb_log (
  ID int AUTO_INCREMENT PRIMARY KEY,
  testId int,
  clr varchar(50),
  clsj datetime,
  clyj varchar(500),
  czId int
) DEFAULT CHARSET=utf8mb4;

-- 监控设备 (cameras, recorders; whb_sb ID 17 = recorder) and their IR readings
CREATE TABLE IF NOT EXISTS jksbb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbId int,
  sbmc varchar(100),
  wzmc varchar(100),
  ipdz varchar(50),
  dkh int,
  zh varchar(50),
  mm varchar(50),
  yxj int,
  pxh int,
  wzxx_h varchar(100),
  wzxx_v varchar(100),
  ObjectId varchar(50),
  kjgIP varchar(50),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS jksb_recordtest (
  ID int AUTO_INCREMENT PRIMARY KEY,
  TestTime datetime,
  jcsbId int,
  ViewStatus int,
  DisposeStatus int,
  TestTypeId int,
  PoliceRankID int,
  max decimal(10,2),
  min decimal(10,2),
  avg decimal(10,2),
  PoliceDetails varchar(500),
  DirName varchar(100),
  czId int
) DEFAULT CHARSET=utf8mb4;

-- 空调, 灯控, 成端, 声光报警 devices
CREATE TABLE IF NOT EXISTS ktsbb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbmc varchar(100),
  wzmc varchar(100),
  fzh int,
  yxsj int,
  ipdz varchar(50),
  tdh int,
  yxj int,
  ObjectId varchar(50),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS dksbb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbId int,
  szp varchar(20),
  szl varchar(20),
  ipdz varchar(50),
  dzh int,
  tdh int,
  q_ipdz varchar(50),
  q_tdh varchar(20),
  q_dzh varchar(20),
  ObjectId varchar(50),
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS jk_dk_zb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  jkId int,
  dkId int,
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS cdsbb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbId int,
  sbmc varchar(100),
  wzmc varchar(100),
  ipdz varchar(50),
  tdh int,
  yxj int,
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS sgbjsbb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  sbId int,
  jksbId int,
  mc varchar(100),
  ipdz varchar(50),
  dkh int,
  dzh int,
  tdh int,
  duration int,
  cmd_on varchar(255),
  cmd_off varchar(255),
  ObjectId varchar(50),
  bz varchar(255),
  disabled int DEFAULT 0,
  czId int
) DEFAULT CHARSET=utf8mb4;

-- 巡检: points, tasks, task steps, schedules, recording logs
CREATE TABLE IF NOT EXISTS jcdwb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  dwmc varchar(100),
  zsblxId int,
  jcdxmc varchar(100),
  sblxId int,
  bjlxId int,
  hw_jl int,
  hw_fsl decimal(10,3),
  hw_zrlxId int,
  jflxId int,
  sbfs int,
  lzsc decimal(10,2),
  yz0 varchar(50),
  yz1 varchar(50),
  yz2 varchar(50),
  yz3 varchar(50),
  ObjectId varchar(50),
  sxtId int,
  data varchar(100),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS rwb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  rwId varchar(50),
  rwmc varchar(100),
  zdr varchar(50),
  zdsj datetime,
  bz varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS rwxb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  rwId varchar(50),
  wzId int,
  xh int,
  czId int
) DEFAULT CHARSET=utf8mb4;

-- rwjhb.rwId refers to rwb.ID (not rwb.rwId)
CREATE TABLE IF NOT EXISTS rwjhb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  rwId int,
  jhlx int,
  lxf int,
  zxcs int,
  qdsj varchar(10),
  jssj varchar(10),
  zxzq varchar(255),
  bz varchar(255),
  zjzxcs int DEFAULT 0,
  zjqdsj datetime,
  zjjssj datetime,
  zxzt int DEFAULT 0,
  czId int
) DEFAULT CHARSET=utf8mb4;

-- SourceType: 0 task (the task INSERTs leave it out), 1 alarm, 2 job
CREATE TABLE IF NOT EXISTS jkLog (
  ID int AUTO_INCREMENT PRIMARY KEY,
  jkId varchar(100),
  rwId int,
  Dir varchar(255),
  rw_qd_Time datetime,
  rw_zz_Time datetime,
  SourceType int DEFAULT 0,
  zyId varchar(255),
  eventId int,
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS jkLog_Detail (
  ID int AUTO_INCREMENT PRIMARY KEY,
  jklogID varchar(100),
  wzId int,
  XH int,
  rw_qd_Time datetime,
  FileName varchar(255),
  czId int
) DEFAULT CHARSET=utf8mb4;

-- 人员 and 作业
CREATE TABLE IF NOT EXISTS rygkb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  ryxm varchar(50),
  rylx varchar(50),
  rybh varchar(50),
  ryzw varchar(50),
  ssbm varchar(100),
  bz varchar(255),
  rytx mediumblob,
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS zyb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  zybh varchar(50),
  zyxm varchar(100),
  qssj datetime,
  zzsj datetime,
  zynr varchar(500),
  zydw varchar(100),
  aqxy varchar(500),
  zyfzr varchar(50),
  lxdh varchar(50),
  xcphr varchar(50),
  cjshr varchar(50),
  zhspr varchar(50),
  bz varchar(255),
  tbsj varchar(20),
  zydk int,
  jksbId varchar(255),
  sfbj int,
  zyzt int DEFAULT 0,
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS zyxb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  zybh varchar(50),
  ryxm varchar(50),
  sfzh varchar(50),
  sgz varchar(50),
  zyzbh varchar(50),
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS zy_log (
  ID int AUTO_INCREMENT PRIMARY KEY,
  rq date DEFAULT (curdate()),
  jrsj datetime DEFAULT CURRENT_TIMESTAMP,
  DirName varchar(100),
  zybh varchar(1000),
  sfhf int,
  sfbj int,
  zt int,
  detail varchar(500),
  czId int
) DEFAULT CHARSET=utf8mb4;

-- 备品备件 and the type dictionary (lxb.dlId -> lxdlb.ID)
CREATE TABLE IF NOT EXISTS bpbjb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  bh varchar(50),
  mc varchar(100),
  xh varchar(100),
  xfsb int,
  lxId int,
  sl int,
  dw varchar(20),
  jcqx int,
  zrr varchar(50),
  yjsl int,
  bjsl int,
  bz varchar(255),
  pic mediumblob,
  jcr varchar(50),
  jcrq datetime,
  czId int
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS lxdlb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  dlmc varchar(50)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS lxb (
  ID int AUTO_INCREMENT PRIMARY KEY,
  mc varchar(100),
  dlId int
) DEFAULT CHARSET=utf8mb4;

-- Views
CREATE OR REPLACE VIEW v_jcdwb AS
  SELECT * FROM jcdwb;

CREATE OR REPLACE VIEW v_sys_dept AS
  SELECT a.ID dwdid, a.dwdmc, b.ID cjid, b.cjmc, c.ID gqid, c.gqmc, d.ID czid, d.czmc, d.tz_Path
  FROM sys_dwd a
  JOIN sys_cj b ON b.did = a.ID
  JOIN sys_gq c ON c.cid = b.ID
  JOIN sys_cz d ON d.gId = c.ID;

-- one row per device type, its parameter names joined
CREATE OR REPLACE VIEW v_whb_cslx AS
  SELECT sbId, GROUP_CONCAT(csmc ORDER BY ID SEPARATOR ',') csmc
  FROM whb_cslx GROUP BY sbId;

-- bjtjb with its jcsbId list split into one row per sensor
CREATE OR REPLACE VIEW vbjtjb AS
  SELECT a.ID, a.cslxId, a.`MaxValue`, a.`MinValue`, a.type, b.ID jcsbId, a.czId
  FROM bjtjb a JOIN jcsbb b ON FIND_IN_SET(b.ID, a.jcsbId) > 0;

-- jcsb_recordtest.jcsbId points at sensors and at cable monitors
CREATE OR REPLACE VIEW vjcsbb AS
  SELECT ID, sbId, sbmc, wzmc, czId FROM jcsbb
  UNION ALL
  SELECT ID, sbId, sbmc, wzmc, czId FROM cdsbb;

CREATE OR REPLACE VIEW v_lxb AS
  SELECT a.ID, a.mc, a.dlId, b.dlmc
  FROM lxb a LEFT JOIN lxdlb b ON a.dlId = b.ID;

-- Seed: one station chain, one role, one login (admin/admin; u_pass = upper-case hex MD5)
INSERT IGNORE INTO sys_dwd (ID, dwdmc) VALUES (1, '示例段');
INSERT IGNORE INTO sys_cj (ID, did, cjmc) VALUES (1, 1, '示例车间');
INSERT IGNORE INTO sys_gq (ID, cid, gqmc) VALUES (1, 1, '示例工区');
INSERT IGNORE INTO sys_cz (ID, gId, czmc, tz_Path) VALUES (1, 1, '示例站', '');

INSERT IGNORE INTO roles (ID, RoleName, gnmk, bz) VALUES
  (1, '管理员', '首页;智能巡检;任务管理;人员管控;成端监测;动环系统;运行日志;系统管理;报警信息', '');
INSERT IGNORE INTO users (ID, u_name, userName, u_pass, u_role, RoleID, u_gnmk, u_dwd, u_cj, u_gq, u_cz, bz) VALUES
  (1, 'admin', '管理员', '21232F297A57A5A743894A0E4A801FC3', '管理员', 1, '', 1, 1, 1, 1, '');

-- Camera kinds go by the type name: 红外 (ID 6 is the IRNet kind of Page_Main), 人脸, 门禁.
INSERT IGNORE INTO whb_sb (ID, sbmc, lx, czId) VALUES
  (1, '灯光控制', '灯光控制', 1),
  (2, '电缆成端监测', '电缆成端监测', 1),
  (3, '传感器', '传感器', 1),
  (4, '摄像头', '摄像头', 1),
  (5, '人脸摄像头', '摄像头', 1),
  (6, '红外摄像头', '摄像头', 1),
  (7, '门禁摄像头', '摄像头', 1),
  (8, '声光报警器', '声光报警器', 1),
  (17, '硬盘录像机', '录像机', 1);

INSERT IGNORE INTO lxdlb (ID, dlmc) VALUES
  (1, '主设备类型'), (2, '设备所属类型'), (3, '报警类型'), (4, '判据类型'), (5, '红外类型'),
  (6, '消防器材'), (7, '备件');
INSERT IGNORE INTO lxb (ID, mc, dlId) VALUES
  (1, '主设备', 1), (2, '监测设备', 2), (3, '超限报警', 3), (4, '阈值判据', 4), (5, '红外测温', 5),
  (6, '灭火器', 6), (7, '备件', 7);
