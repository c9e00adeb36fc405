-- Stand-in for the Farmatic database on SQLite, served by stubs/sqlserver: only the tables and
-- columns that the Farmatic queries of src/Robot.cs, src/Stock.cs and src/Main.EmpleadosFarmatic.cs
-- read, no rows.
-- Amounts are REAL so that SQLite divides them as SQL Server does.
CREATE TABLE Articu (
  IdArticu INTEGER PRIMARY KEY,
  Descripcion TEXT NOT NULL DEFAULT '',
  Laboratorio TEXT NOT NULL DEFAULT '',
  Estupefaciente INTEGER NOT NULL DEFAULT 0,
  StockActual INTEGER NOT NULL DEFAULT 0,
  StockMinimo INTEGER NOT NULL DEFAULT 0,
  Pvp REAL NOT NULL DEFAULT 0,
  Puc REAL NOT NULL DEFAULT 0
);

CREATE TABLE ArticuRowa (
  IdArticu INTEGER NOT NULL,
  stock INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Vendedor (
  IDVENDEDOR INTEGER PRIMARY KEY,
  NOMBRE TEXT NOT NULL
);

CREATE TABLE Venta (
  IdVenta INTEGER PRIMARY KEY,
  FechaHora DATETIME NOT NULL,
  Ejercicio INTEGER NOT NULL,
  Mes INTEGER NOT NULL,
  XVend_IdVendedor INTEGER NOT NULL,
  TotalVenta REAL NOT NULL DEFAULT 0
);

CREATE TABLE LineaVenta (
  IdVenta INTEGER NOT NULL,
  Codigo INTEGER NOT NULL,
  Cantidad INTEGER NOT NULL,
  PVP REAL NOT NULL,
  DescuentoLinea REAL NOT NULL DEFAULT 0,
  TipoAportacion TEXT NOT NULL DEFAULT ''
);

CREATE TABLE Historico (
  IdArticu INTEGER NOT NULL,
  XVend_IdVendedor INTEGER NOT NULL,
  Fecha DATETIME NOT NULL,
  Motivo INTEGER NOT NULL,
  Variacion INTEGER NOT NULL
);
