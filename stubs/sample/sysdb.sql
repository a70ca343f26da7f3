-- Sample source installation: the system database (sysdb.mdb). @DBTYPE@ @DBNAME@ @DBPORT@ @DBUSER@
-- @DBPASS@ and @DBVERSION@ are filled in by make-install.sh.
CREATE TABLE sys_para (para_name VARCHAR(64), para_value VARCHAR(255));
INSERT INTO sys_para VALUES ('DBVERSION', '@DBVERSION@'), ('COMPATIBLEDB', '1.4.1.6'), ('SNMP_VER', '2'),
  ('ENERGYVALUE', '220'), ('ENERGYTYPE', '1'), ('ENERGYDEVICE', '40000'), ('RESOLUTION', '2'),
  ('TSNMP_VER', '2'), ('TUSERNAME', 'public'), ('AUTHEN', 'MD5'), ('CURRENCY', '€'), ('DAYLIMIT', '30'),
  ('ELECTRICITY', '0.12'), ('BILL_2FROM1', '01200:1400'), ('SERVICEDELAY', '60'), ('RACKLEAKFLAG', '1'),
  ('ENABLEPOWERCTRL', '0'), ('TEMPERATUREUNIT', '0'), ('USERNAME', 'public');
CREATE TABLE sys_users (id INTEGER, username VARCHAR(64), userpwd VARCHAR(64), privilege INTEGER, usertype INTEGER,
  userlevel INTEGER, remark VARCHAR(255), description VARCHAR(255));
INSERT INTO sys_users VALUES (1, 'administrator', 'password', 1, 1, 0, '', 'built-in'), (2, 'operator', 'op2015', 0, 2, 1, 'night shift', '');
CREATE TABLE udp (uid INTEGER, did INTEGER);
INSERT INTO udp VALUES (2, 1), (2, 40000);
CREATE TABLE ugp (uid INTEGER, gid INTEGER);
INSERT INTO ugp VALUES (2, 5);
CREATE TABLE data_group (id INTEGER, groupname VARCHAR(64), grouptype VARCHAR(16), isselect INTEGER, thermalflag INTEGER, billflag INTEGER);
INSERT INTO data_group VALUES (5, 'Row 1 racks', 'rack', 1, 1, 0), (6, 'PDUs', 'dev', 0, 0, 1), (7, 'Outlets', 'outlet', 0, 0, 0);
CREATE TABLE group_detail (group_id INTEGER, grouptype VARCHAR(16), dest_id INTEGER);
INSERT INTO group_detail VALUES (5, 'rack', 1), (5, 'rack', 2), (6, 'dev', 40000), (7, 'outlet', 11);
CREATE TABLE idmac (id INTEGER, mac VARCHAR(32));
INSERT INTO idmac VALUES (1, '00-10-74-00-00-01'), (40000, '00-10-74-00-00-02');
CREATE TABLE device_base_info (id INTEGER, device_nm VARCHAR(64), mac VARCHAR(32), device_ip VARCHAR(32), fw_version VARCHAR(16),
  model_nm VARCHAR(64), snmpVersion INTEGER, timeout INTEGER, retry INTEGER, privacy VARCHAR(8), authen VARCHAR(8),
  privacypw VARCHAR(32), authenpw VARCHAR(32), user_name VARCHAR(32), portid INTEGER, pop_flag INTEGER, pop_threshold INTEGER,
  door INTEGER, restoreflag INTEGER, outlet_pop INTEGER, pop_lifo INTEGER, pop_priority INTEGER, b_priority INTEGER,
  reference_voltage DOUBLE, max_voltage DOUBLE, min_voltage DOUBLE, max_power_diss DOUBLE, min_power_diss DOUBLE,
  max_power DOUBLE, min_power DOUBLE, max_current DOUBLE, min_current DOUBLE, device_capacity INTEGER, rack_id INTEGER);
INSERT INTO device_base_info VALUES
  (1, 'PDU "A"', '00-10-74-00-00-01', '192.0.2.10', '1.1.101', 'PE8108', 2, 3, 3, 'AES', 'SHA', '', '', 'admin', 161, 0, 0, 0, 0, 0, 0, 0, 0, 230, 250, 200, 0, 0, 3000, 0, 16, 0, 8, 1),
  (40000, 'PDU B', '00-10-74-00-00-02', '192.0.2.11', '1.1.101', 'PE8216', 3, 3, 3, 'DES', 'MD5', '', '', 'admin', 161, 0, 0, 0, 0, 0, 0, 0, 0, 230, 250, 200, 0, 0, 3000, 0, 16, 0, 16, 2);
CREATE TABLE device_addr_info (id INTEGER, rack_nm VARCHAR(64), sy INTEGER, sx INTEGER, ey INTEGER, ex INTEGER);
INSERT INTO device_addr_info VALUES (1, 'Rack A', 1, 1, 1, 3), (2, 'Rack B', 2, 1, 4, 1);
CREATE TABLE bank_info (id INTEGER, bank_nm VARCHAR(64), voltage DOUBLE, max_voltage DOUBLE, min_voltage DOUBLE, max_power_diss DOUBLE,
  min_power_diss DOUBLE, max_power DOUBLE, min_power DOUBLE, max_current DOUBLE, min_current DOUBLE, port_nums INTEGER, device_id INTEGER);
INSERT INTO bank_info VALUES (21, 'Bank 1', 230, 250, 200, 0, 0, 3000, 0, 16, 0, 1, 1), (22, 'Bank 1', 230, 250, 200, 0, 0, 3000, 0, 16, 0, 1, 40000);
CREATE TABLE line_info (id INTEGER, line_name VARCHAR(64), max_voltage DOUBLE, min_voltage DOUBLE, max_power DOUBLE, min_power DOUBLE,
  max_current DOUBLE, min_current DOUBLE, line_number INTEGER, device_id INTEGER);
INSERT INTO line_info VALUES (31, 'L1', 250, 200, 3000, 0, 16, 0, 1, 1), (32, 'L1', 250, 200, 3000, 0, 16, 0, 1, 40000);
CREATE TABLE port_info (id INTEGER, port_nm VARCHAR(64), mac VARCHAR(32), port_confirmation INTEGER, port_ondelay_time INTEGER,
  port_offdelay_time INTEGER, shutdown_method INTEGER, max_voltage DOUBLE, min_voltage DOUBLE, max_power_diss DOUBLE, min_power_diss DOUBLE,
  max_power DOUBLE, min_power DOUBLE, max_current DOUBLE, min_current DOUBLE, port_num INTEGER, device_id INTEGER);
INSERT INTO port_info VALUES (11, 'Server 1', '', 0, 1, 1, 0, 250, 200, 0, 0, 500, 0, 2, 0, 1, 1),
  (12, 'Server 2', '', 0, 1, 1, 0, 250, 200, 0, 0, 500, 0, 2, 0, 2, 1), (13, 'Switch', '', 0, 1, 1, 0, 250, 200, 0, 0, 500, 0, 2, 0, 1, 40000);
CREATE TABLE device_sensor_info (id INTEGER, sensor_nm VARCHAR(64), location_type INTEGER, max_humidity DOUBLE, min_humidity DOUBLE,
  max_temperature DOUBLE, min_temperature DOUBLE, max_press DOUBLE, min_press DOUBLE, sensor_type INTEGER, device_id INTEGER);
INSERT INTO device_sensor_info VALUES (41, 'Intake', 1, 80, 20, 35, 10, 0, 0, 1, 1), (42, 'Exhaust', 2, 80, 20, 45, 10, 0, 0, 2, 40000);
CREATE TABLE door_sensor_info (id INTEGER, dstype INTEGER, dsnum INTEGER, device_id INTEGER);
INSERT INTO door_sensor_info VALUES (51, 1, 1, 40000);
CREATE TABLE smtpsetting (EnableSMTP INTEGER, ServerAddress VARCHAR(64), PortId INTEGER, EmailFrom VARCHAR(64), EmailTo VARCHAR(64),
  EnableAuth INTEGER, Account VARCHAR(64), UserPwd VARCHAR(64));
INSERT INTO smtpsetting VALUES (1, 'mail.example.com', 25, 'pdu@example.com', 'ops@example.com', 0, '', ''), (0, '', 25, '', '', 0, '', '');
CREATE TABLE devicedefine (model_nm VARCHAR(64), dev_ver VARCHAR(16), first_data VARCHAR(64), second_data VARCHAR(64));
INSERT INTO devicedefine VALUES ('PE8108', '1.1', '8', '1'), ('PE8216', '1.1', '16', '2');
CREATE TABLE zone_info (id INTEGER, zone_nm VARCHAR(64));
INSERT INTO zone_info VALUES (1, 'Main room');
CREATE TABLE dbsource (db_type VARCHAR(16), db_name VARCHAR(64), host_path VARCHAR(255), port INTEGER, user_name VARCHAR(64), pwd VARCHAR(64), active_flag INTEGER);
INSERT INTO dbsource VALUES ('Access', 'datadb', '', 0, '', '', 1), ('@DBTYPE@', '@DBNAME@', '127.0.0.1', @DBPORT@, '@DBUSER@', '@DBPASS@', 2);
