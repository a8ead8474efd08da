create table fsitems
(
	id integer primary key autoincrement,
	path varchar(255) not null,
	isdir bit not null,
	parentpath varchar(255),
	createdt datetime,
	filename varchar(255),
	filesize int,
	filedata blob
);
