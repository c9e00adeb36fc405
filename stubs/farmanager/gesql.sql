-- Stand-in for the Farmanager database (gesql) on Debian's MariaDB: only the tables and columns
-- that the Farmanager queries of src/Robot.cs, src/Stock.cs and src/Main.EmpleadosFarmanager.cs
-- read, with no rows.
CREATE TABLE ges101 (
  idarticulo INT PRIMARY KEY,
  cnombre VARCHAR(100) NOT NULL DEFAULT '',
  ndispensacion INT NOT NULL DEFAULT 0,
  lcontrolstock TINYINT NOT NULL DEFAULT 1,
  bpvp1 DECIMAL(12,2) NOT NULL DEFAULT 0,
  bpvp2 DECIMAL(12,2) NOT NULL DEFAULT 0,
  bpvp3 DECIMAL(12,2) NOT NULL DEFAULT 0,
  bpvp4 DECIMAL(12,2) NOT NULL DEFAULT 0,
  bpcm DECIMAL(12,2) NOT NULL DEFAULT 0
);

CREATE TABLE ges103 (
  idarticulo INT NOT NULL,
  ccodigo VARCHAR(20) NOT NULL,
  lprincipal TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE ges106 (
  idarticulo INT NOT NULL,
  ccodigo VARCHAR(20) NOT NULL DEFAULT '',
  istock INT NOT NULL DEFAULT 0
);

CREATE TABLE gesstockrobot (
  idarticulo INT NOT NULL,
  ccodigo VARCHAR(20) NOT NULL DEFAULT '',
  istock INT NOT NULL DEFAULT 0
);

CREATE TABLE empleado (
  id INT PRIMARY KEY,
  cempleado VARCHAR(50) NOT NULL,
  cnombre VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE ges301 (
  idoperacion INT PRIMARY KEY,
  tfechahora DATETIME NOT NULL,
  idempleado INT NOT NULL,
  ntipo INT NOT NULL DEFAULT 1,
  bimporte DECIMAL(12,2) NOT NULL DEFAULT 0,
  bdescuento DECIMAL(12,2) NOT NULL DEFAULT 0
);

CREATE TABLE ges302 (
  idoperacion INT NOT NULL,
  idarticulo INT NOT NULL,
  iunidades INT NOT NULL,
  bpvp DECIMAL(12,2) NOT NULL,
  bdtolinea DECIMAL(12,2) NOT NULL DEFAULT 0,
  lfinanciado TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE ges501 (
  idempleado INT NOT NULL,
  tfechahora DATETIME NOT NULL,
  iincidencia INT NOT NULL,
  icantidad INT NOT NULL
);

CREATE TABLE faltas (
  idarticulo INT NOT NULL,
  dfecha DATETIME NOT NULL,
  stock INT NOT NULL DEFAULT 0
);
