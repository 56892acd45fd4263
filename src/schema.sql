-- Tables of the file_sent service, for MariaDB/MySQL.
CREATE DATABASE IF NOT EXISTS usersql CHARACTER SET utf8mb4;
USE usersql;

CREATE TABLE IF NOT EXISTS user_info (
    user_id INT AUTO_INCREMENT PRIMARY KEY,
    user_name VARCHAR(255) NOT NULL
);

-- issent and issuccess hold the text that the service writes ("false").
CREATE TABLE IF NOT EXISTS file_sent (
    filefullpath TEXT,
    user_info_user_id INT,
    app_name VARCHAR(255),
    api_name VARCHAR(255),
    api_set TEXT,
    issent VARCHAR(16),
    issuccess VARCHAR(16),
    sent_time DATETIME,
    token_consumption INT
);
