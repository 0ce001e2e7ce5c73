create table ListaEmpresas (Id int, Nombre nvarchar(100))
insert into ListaEmpresas values (1, 'Empresa Demo')
