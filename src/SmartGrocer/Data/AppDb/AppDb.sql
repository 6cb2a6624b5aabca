CREATE TABLE system_property_set (prop_set_name nvarchar(200) NOT NULL PRIMARY KEY, prop_set_value nvarchar(4000) NULL);
CREATE TABLE system_option (option_name nvarchar(200) NOT NULL PRIMARY KEY, option_value nvarchar(4000) NULL);
