create table test (id int primary key, data text);
insert into test (id, data) values (1, 'The same text is read from disk, from the ASP.NET cache, from the distributed cache and from
the database, so that the time each source takes can be compared.
');
