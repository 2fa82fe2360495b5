-- ================================================================
-- HomeManager - Estructura de la base de datos (SQL Server)
-- Se ejecuta una sola vez, cuando la BD no tiene la tabla Tenant.
-- El proveedor separa los lotes por las lineas GO.
-- Incluye ya las columnas y tablas de las migraciones incrementales.
-- ================================================================

-- Hogar (instancia)
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Tenant')
CREATE TABLE Tenant (
    IdTenant          INT           NOT NULL IDENTITY(1,1),
    Nombre            NVARCHAR(200) NOT NULL,
    Email             NVARCHAR(255) NULL,
    [Plan]            INT           NOT NULL DEFAULT 1,
    EstadoSuscripcion INT           NOT NULL DEFAULT 1,
    FechaInicioPlan   DATE          NOT NULL,
    LimiteAmbitos     INT           NOT NULL DEFAULT 999,
    LimiteUsuarios    INT           NOT NULL DEFAULT 999,
    AlmacenamientoMB  INT           NOT NULL DEFAULT 999999,
    Activo            BIT           NOT NULL DEFAULT 1,
    FechaCreacion     DATETIME2     NOT NULL,
    CONSTRAINT PK_Tenant PRIMARY KEY (IdTenant)
);
GO

-- Miembros del hogar
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Usuario')
CREATE TABLE Usuario (
    IdUsuario       INT           NOT NULL IDENTITY(1,1),
    IdTenant        INT           NOT NULL,
    Nombre          NVARCHAR(200) NOT NULL,
    Email           NVARCHAR(255) NOT NULL,
    PasswordHash    NVARCHAR(255) NOT NULL,
    Rol             INT           NOT NULL DEFAULT 2,
    FechaNacimiento DATE          NULL,
    RutaImagen      NVARCHAR(512) NULL,
    Activo          BIT           NOT NULL DEFAULT 1,
    FechaCreacion   DATETIME2     NOT NULL,
    CONSTRAINT PK_Usuario PRIMARY KEY (IdUsuario)
);
GO

-- Ambitos de gestion
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Ambito')
CREATE TABLE Ambito (
    IdAmbito      INT           NOT NULL IDENTITY(1,1),
    IdTenant      INT           NOT NULL,
    Nombre        NVARCHAR(200) NOT NULL,
    Descripcion   NVARCHAR(500) NULL,
    Tipo          INT           NOT NULL DEFAULT 1,
    RutaImagen    NVARCHAR(512) NULL,
    IdCreadoPor   INT           NOT NULL,
    IdPropietario INT           NOT NULL,
    Activo        BIT           NOT NULL DEFAULT 1,
    FechaCreacion DATETIME2     NOT NULL,
    CONSTRAINT PK_Ambito PRIMARY KEY (IdAmbito)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'UsuarioAmbito')
CREATE TABLE UsuarioAmbito (
    IdUsuarioAmbito INT       NOT NULL IDENTITY(1,1),
    IdUsuario       INT       NOT NULL,
    IdAmbito        INT       NOT NULL,
    NivelAcceso     INT       NOT NULL DEFAULT 1,
    FechaAlta       DATETIME2 NOT NULL,
    CONSTRAINT PK_UsuarioAmbito PRIMARY KEY (IdUsuarioAmbito)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Categoria')
CREATE TABLE Categoria (
    IdCategoria      INT           NOT NULL IDENTITY(1,1),
    IdTenant         INT           NOT NULL,
    IdAmbito         INT           NOT NULL,
    IdCategoriaPadre INT           NULL,
    Nombre           NVARCHAR(200) NOT NULL,
    Descripcion      NVARCHAR(500) NULL,
    Icono            NVARCHAR(50)  NULL,
    Color            NVARCHAR(20)  NULL,
    Tipo             INT           NOT NULL DEFAULT 1,
    Orden            INT           NOT NULL DEFAULT 0,
    Activo           BIT           NOT NULL DEFAULT 1,
    FechaCreacion    DATETIME2     NOT NULL,
    EsSistema        INT           NOT NULL DEFAULT 0,
    CONSTRAINT PK_Categoria PRIMARY KEY (IdCategoria)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Cuenta')
CREATE TABLE Cuenta (
    IdCuenta              INT           NOT NULL IDENTITY(1,1),
    IdTenant              INT           NOT NULL,
    IdAmbito              INT           NOT NULL,
    Nombre                NVARCHAR(200) NOT NULL,
    Tipo                  INT           NOT NULL DEFAULT 1,
    Entidad               NVARCHAR(200) NULL,
    IBAN                  NVARCHAR(50)  NULL,
    UltimosDigitos        NVARCHAR(10)  NULL,
    SaldoInicial          DECIMAL(18,8) NOT NULL DEFAULT 0,
    FechaSaldoInicial     DATE          NOT NULL,
    LimiteCredito         DECIMAL(18,2) NULL,
    DiaCierreCredito      INT           NULL,
    DiaPagoCredito        INT           NULL,
    Moneda                NVARCHAR(10)  NOT NULL DEFAULT N'EUR',
    Color                 NVARCHAR(20)  NULL,
    RutaImagen            NVARCHAR(512) NULL,
    EsCripto              BIT           NOT NULL DEFAULT 0,
    NumeroDecimales       INT           NOT NULL DEFAULT 2,
    Activo                BIT           NOT NULL DEFAULT 1,
    FechaCreacion         DATETIME2     NOT NULL,
    IdCuentaVinculada     INT           NULL,
    PrecioReferencia      DECIMAL(18,8) NULL,
    UmbralAlertaCredito   INT           NOT NULL DEFAULT 80,
    LimiteFraccionamiento DECIMAL(18,2) NULL,
    CONSTRAINT PK_Cuenta PRIMARY KEY (IdCuenta)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CuentaUsuario')
CREATE TABLE CuentaUsuario (
    IdCuentaUsuario INT       NOT NULL IDENTITY(1,1),
    IdCuenta        INT       NOT NULL,
    IdUsuario       INT       NOT NULL,
    EsPropietario   BIT       NOT NULL DEFAULT 0,
    PuedeOperar     BIT       NOT NULL DEFAULT 0,
    PuedeLeer       BIT       NOT NULL DEFAULT 1,
    FechaAlta       DATETIME2 NOT NULL,
    CONSTRAINT PK_CuentaUsuario PRIMARY KEY (IdCuentaUsuario)
);
GO

-- Cierres de ciclo de tarjeta de credito (migracion 1.0.5)
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CierreCredito')
CREATE TABLE CierreCredito (
    IdCierre             INT           NOT NULL IDENTITY(1,1),
    IdTenant             INT           NOT NULL,
    IdCuenta             INT           NOT NULL,
    FechaInicio          DATE          NOT NULL,
    FechaCierre          DATE          NOT NULL,
    FechaPago            DATE          NULL,
    ImporteTotal         DECIMAL(12,2) NOT NULL DEFAULT 0,
    Estado               TINYINT       NOT NULL DEFAULT 0,
    IdMovimientoGenerado INT           NULL,
    FechaCreacion        DATETIME2     NOT NULL,
    CONSTRAINT PK_CierreCredito PRIMARY KEY (IdCierre),
    CONSTRAINT FK_CierreCredito_Tenant
        FOREIGN KEY (IdTenant) REFERENCES Tenant(IdTenant),
    CONSTRAINT FK_CierreCredito_Cuenta
        FOREIGN KEY (IdCuenta) REFERENCES Cuenta(IdCuenta)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Meta')
CREATE TABLE Meta (
    IdMeta          INT           NOT NULL IDENTITY(1,1),
    IdTenant        INT           NOT NULL,
    IdAmbito        INT           NOT NULL,
    IdUsuario       INT           NOT NULL,
    Nombre          NVARCHAR(200) NOT NULL,
    Descripcion     NVARCHAR(500) NULL,
    ImporteObjetivo DECIMAL(18,2) NOT NULL DEFAULT 0,
    ImporteActual   DECIMAL(18,2) NOT NULL DEFAULT 0,
    FechaInicio     DATE          NOT NULL,
    FechaObjetivo   DATE          NULL,
    FechaConseguida DATE          NULL,
    Estado          INT           NOT NULL DEFAULT 1,
    Color           NVARCHAR(20)  NULL,
    Icono           NVARCHAR(50)  NULL,
    RutaImagen      NVARCHAR(512) NULL,
    Activo          BIT           NOT NULL DEFAULT 1,
    FechaCreacion   DATETIME2     NOT NULL,
    CONSTRAINT PK_Meta PRIMARY KEY (IdMeta)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Movimiento')
CREATE TABLE Movimiento (
    IdMovimiento            INT           NOT NULL IDENTITY(1,1),
    IdTenant                INT           NOT NULL,
    IdAmbito                INT           NOT NULL,
    IdCuenta                INT           NOT NULL,
    IdCategoria             INT           NOT NULL,
    IdUsuario               INT           NOT NULL,
    Tipo                    INT           NOT NULL,
    Importe                 DECIMAL(18,8) NOT NULL DEFAULT 0,
    Descripcion             NVARCHAR(500) NULL,
    Notas                   NVARCHAR(MAX) NULL,
    MetodoPago              INT           NULL,
    Estado                  INT           NOT NULL DEFAULT 1,
    FechaPrevista           DATE          NOT NULL,
    FechaConfirmacion       DATETIME2     NULL,
    Periodicidad            INT           NOT NULL DEFAULT 0,
    IdMovimientoPadre       INT           NULL,
    EsPlantilla             BIT           NOT NULL DEFAULT 0,
    IntervaloDias           INT           NULL,
    DiaSemana               INT           NULL,
    DiaDelMes               INT           NULL,
    FechaFinRepeticion      DATE          NULL,
    RutaDocumento           NVARCHAR(512) NULL,
    IdMeta                  INT           NULL,
    FechaCreacion           DATETIME2     NOT NULL,
    IdCierre                INT           NULL,
    PospuestoSiguienteCiclo BIT           NOT NULL DEFAULT 0,
    EsCuotaTarjeta          BIT           NOT NULL DEFAULT 0,
    TotalCuotasTarjeta      INT           NULL,
    NumeroCuotaTarjeta      INT           NULL,
    IdMovimientoPeriodico   INT           NULL,
    IdFraccionamiento       INT           NULL,
    CONSTRAINT PK_Movimiento PRIMARY KEY (IdMovimiento)
);
GO

-- Vinculo entre los dos movimientos de un traspaso
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'TransferenciaInterna')
CREATE TABLE TransferenciaInterna (
    IdTransferencia     INT           NOT NULL IDENTITY(1,1),
    IdMovimientoOrigen  INT           NOT NULL,
    IdMovimientoDestino INT           NOT NULL,
    Notas               NVARCHAR(MAX) NULL,
    FechaCreacion       DATETIME2     NOT NULL,
    CONSTRAINT PK_TransferenciaInterna PRIMARY KEY (IdTransferencia)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Alerta')
CREATE TABLE Alerta (
    IdAlerta           INT           NOT NULL IDENTITY(1,1),
    IdTenant           INT           NOT NULL,
    IdUsuario          INT           NOT NULL,
    IdAmbito           INT           NULL,
    Tipo               INT           NOT NULL,
    Titulo             NVARCHAR(255) NOT NULL,
    Mensaje            NVARCHAR(MAX) NULL,
    FechaAviso         DATETIME2     NOT NULL,
    Repeticion         INT           NOT NULL DEFAULT 0,
    IntervaloDias      INT           NULL,
    DiaSemana          INT           NULL,
    DiaDelMes          INT           NULL,
    FechaFinRepeticion DATE          NULL,
    Leida              BIT           NOT NULL DEFAULT 0,
    Activa             BIT           NOT NULL DEFAULT 1,
    IdReferenciaFK     INT           NULL,
    TipoReferencia     NVARCHAR(50)  NULL,
    FechaCreacion      DATETIME2     NOT NULL,
    CONSTRAINT PK_Alerta PRIMARY KEY (IdAlerta)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'LogActividad')
CREATE TABLE LogActividad (
    IdLog             INT           NOT NULL IDENTITY(1,1),
    IdTenant          INT           NOT NULL,
    IdUsuario         INT           NOT NULL,
    IdAmbito          INT           NULL,
    Accion            INT           NOT NULL,
    EntidadAfectada   NVARCHAR(100) NULL,
    IdEntidadAfectada INT           NULL,
    ValorAnterior     NVARCHAR(MAX) NULL,
    ValorNuevo        NVARCHAR(MAX) NULL,
    DireccionIP       NVARCHAR(45)  NULL,
    FechaAccion       DATETIME2     NOT NULL,
    CONSTRAINT PK_LogActividad PRIMARY KEY (IdLog)
);
GO

-- Claves de configuracion: IdUsuario NULL es valor global del hogar
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Configuracion')
CREATE TABLE Configuracion (
    IdConfiguracion   INT           NOT NULL IDENTITY(1,1),
    IdTenant          INT           NOT NULL,
    IdUsuario         INT           NULL,
    Clave             NVARCHAR(100) NOT NULL,
    Valor             NVARCHAR(MAX) NULL,
    TipoDato          INT           NOT NULL DEFAULT 1,
    Descripcion       NVARCHAR(500) NULL,
    EsEditable        BIT           NOT NULL DEFAULT 1,
    FechaModificacion DATETIME2     NOT NULL,
    CONSTRAINT PK_Configuracion PRIMARY KEY (IdConfiguracion)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Presupuesto')
CREATE TABLE Presupuesto (
    IdPresupuesto INT           NOT NULL IDENTITY(1,1),
    IdTenant      INT           NOT NULL,
    IdAmbito      INT           NOT NULL,
    IdCategoria   INT           NOT NULL,
    IdUsuario     INT           NOT NULL,
    Importe       DECIMAL(18,2) NOT NULL DEFAULT 0,
    Periodo       INT           NOT NULL DEFAULT 1,
    Mes           INT           NOT NULL DEFAULT 0,
    Anio          INT           NOT NULL,
    Activo        BIT           NOT NULL DEFAULT 1,
    FechaCreacion DATETIME2     NOT NULL,
    CONSTRAINT PK_Presupuesto PRIMARY KEY (IdPresupuesto)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Deuda')
CREATE TABLE Deuda (
    IdDeuda          INT           NOT NULL IDENTITY(1,1),
    IdTenant         INT           NOT NULL,
    IdAmbito         INT           NOT NULL,
    IdUsuario        INT           NOT NULL,
    Nombre           NVARCHAR(200) NOT NULL,
    Descripcion      NVARCHAR(500) NULL,
    Tipo             INT           NOT NULL,
    Direccion        INT           NOT NULL DEFAULT 1,
    ImporteTotal     DECIMAL(18,2) NOT NULL DEFAULT 0,
    ImportePagado    DECIMAL(18,2) NOT NULL DEFAULT 0,
    TipoInteres      DECIMAL(8,4)  NOT NULL DEFAULT 0,
    NumeroCuotas     INT           NULL,
    ImporteCuota     DECIMAL(18,2) NULL,
    DiaPago          INT           NULL,
    FechaInicio      DATE          NOT NULL,
    FechaVencimiento DATE          NULL,
    FechaLiquidacion DATE          NULL,
    Estado           INT           NOT NULL DEFAULT 1,
    Acreedor         NVARCHAR(200) NULL,
    RutaDocumento    NVARCHAR(512) NULL,
    Activo           BIT           NOT NULL DEFAULT 1,
    FechaCreacion    DATETIME2     NOT NULL,
    CONSTRAINT PK_Deuda PRIMARY KEY (IdDeuda)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Garantia')
CREATE TABLE Garantia (
    IdGarantia                INT           NOT NULL IDENTITY(1,1),
    IdTenant                  INT           NOT NULL,
    IdAmbito                  INT           NOT NULL,
    IdUsuario                 INT           NOT NULL,
    Nombre                    NVARCHAR(200) NOT NULL,
    Descripcion               NVARCHAR(500) NULL,
    Marca                     NVARCHAR(100) NULL,
    Modelo                    NVARCHAR(100) NULL,
    NumeroSerie               NVARCHAR(100) NULL,
    Tipo                      INT           NOT NULL,
    PrecioCompra              DECIMAL(18,2) NULL,
    FechaCompra               DATE          NOT NULL,
    FechaFinGarantia          DATE          NOT NULL,
    FechaFinGarantiaExtendida DATE          NULL,
    Tienda                    NVARCHAR(200) NULL,
    Proveedor                 NVARCHAR(200) NULL,
    Telefono                  NVARCHAR(50)  NULL,
    Email                     NVARCHAR(255) NULL,
    Web                       NVARCHAR(255) NULL,
    NumeroContrato            NVARCHAR(100) NULL,
    RutaDocumento             NVARCHAR(512) NULL,
    RutaImagen                NVARCHAR(512) NULL,
    Activo                    BIT           NOT NULL DEFAULT 1,
    FechaCreacion             DATETIME2     NOT NULL,
    CONSTRAINT PK_Garantia PRIMARY KEY (IdGarantia)
);
GO

-- Movimientos periodicos y su plan de pagos (migracion 1.0.6)
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'MovimientoPeriodico')
CREATE TABLE MovimientoPeriodico (
    IdPeriodico         INT NOT NULL IDENTITY(1,1),
    IdTenant            INT NOT NULL,
    IdAmbito            INT NOT NULL,
    IdUsuario           INT NOT NULL,
    Nombre              NVARCHAR(200) NOT NULL,
    Descripcion         NVARCHAR(500) NULL,
    IdCategoria         INT NOT NULL,
    IdCuenta            INT NOT NULL,
    TipoMovimiento      TINYINT NOT NULL DEFAULT 1,
    ImporteBase         DECIMAL(12,2) NOT NULL DEFAULT 0,
    TipoPeriodicidad    TINYINT NOT NULL DEFAULT 1,
    DiaDelMes           TINYINT NOT NULL DEFAULT 1,
    FechaInicio         DATE NOT NULL,
    FechaFin            DATE NULL,
    DiasAntelacionAviso INT NOT NULL DEFAULT 7,
    Activo              BIT NOT NULL DEFAULT 1,
    FechaCreacion       DATETIME2 NOT NULL,
    IdDeuda             INT NULL,
    CONSTRAINT PK_MovimientoPeriodico
        PRIMARY KEY (IdPeriodico)
);
GO

IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'PlanPagoPeriodico')
CREATE TABLE PlanPagoPeriodico (
    IdPlan      INT NOT NULL IDENTITY(1,1),
    IdPeriodico INT NOT NULL,
    Mes         TINYINT NOT NULL,
    Dia         TINYINT NOT NULL DEFAULT 1,
    Importe     DECIMAL(12,2) NOT NULL DEFAULT 0,
    CONSTRAINT PK_PlanPago PRIMARY KEY (IdPlan)
);
GO

-- Pagos de deuda ligados a un movimiento
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'MovimientoDeuda')
CREATE TABLE MovimientoDeuda (
    IdMovimientoDeuda INT NOT NULL IDENTITY(1,1),
    IdMovimiento      INT NOT NULL,
    IdDeuda           INT NOT NULL,
    ImporteAplicado   DECIMAL(18,2) NOT NULL DEFAULT 0,
    FechaCreacion     DATETIME2 NOT NULL,
    CapitalAplicado   DECIMAL(18,2) NULL,
    CONSTRAINT PK_MovimientoDeuda
        PRIMARY KEY (IdMovimientoDeuda),
    CONSTRAINT FK_MovDeuda_Mov
        FOREIGN KEY (IdMovimiento)
        REFERENCES Movimiento(IdMovimiento),
    CONSTRAINT FK_MovDeuda_Deuda
        FOREIGN KEY (IdDeuda)
        REFERENCES Deuda(IdDeuda)
);
GO

-- Fraccionamientos de compras con tarjeta de credito (migracion 1.1.9)
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'FraccionamientoCredito')
CREATE TABLE FraccionamientoCredito (
    IdFraccionamiento   INT           NOT NULL IDENTITY(1,1) PRIMARY KEY,
    IdTenant            INT           NOT NULL DEFAULT 1,
    IdAmbito            INT           NOT NULL,
    IdCuenta            INT           NOT NULL,
    IdMovimientoOrigen  INT           NULL,
    IdCategoria         INT           NOT NULL,
    Descripcion         NVARCHAR(200) NOT NULL,
    Notas               NVARCHAR(MAX) NULL,
    ImporteTotal        DECIMAL(18,4) NOT NULL,
    NumCuotas           INT           NOT NULL,
    TasaInteresAnual    DECIMAL(8,4)  NOT NULL DEFAULT 0,
    ImporteCuota        DECIMAL(18,4) NOT NULL,
    FechaPrimeraCuota   DATE          NOT NULL,
    CuotasPagadas       INT           NOT NULL DEFAULT 0,
    ModoCuota           INT           NOT NULL DEFAULT 1,
    EsPromocion         BIT           NOT NULL DEFAULT 0,
    FechaFinPromocion   DATE          NULL,
    Estado              INT           NOT NULL DEFAULT 1,
    Activo              BIT           NOT NULL DEFAULT 1,
    FechaCreacion       DATETIME2     NOT NULL
);
GO

-- Cuadro de cuotas de una deuda (migracion 1.1.10)
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'CuotaDeuda')
CREATE TABLE CuotaDeuda (
    IdCuotaDeuda      INT           NOT NULL IDENTITY(1,1) PRIMARY KEY,
    IdDeuda           INT           NOT NULL,
    NumeroCuota       INT           NOT NULL,
    FechaVencimiento  DATE          NOT NULL,
    ImporteCapital    DECIMAL(18,2) NOT NULL DEFAULT 0,
    ImporteInteres    DECIMAL(18,2) NOT NULL DEFAULT 0,
    ImporteTotal      DECIMAL(18,2) NOT NULL DEFAULT 0,
    Estado            TINYINT       NOT NULL DEFAULT 0,
    IdMovimientoDeuda INT           NULL,
    FechaCreacion     DATETIME2     NOT NULL,
    FOREIGN KEY (IdDeuda) REFERENCES Deuda(IdDeuda),
    FOREIGN KEY (IdMovimientoDeuda) REFERENCES MovimientoDeuda(IdMovimientoDeuda)
);
GO

-- Documentos adjuntos (migracion 1.1.4)
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'Documento')
CREATE TABLE Documento (
    IdDocumento  INT IDENTITY(1,1) PRIMARY KEY,
    IdTenant     INT           NOT NULL DEFAULT 1,
    IdMovimiento INT           NULL,
    IdDeuda      INT           NULL,
    IdGarantia   INT           NULL,
    IdPeriodico  INT           NULL,
    Nombre       NVARCHAR(260) NOT NULL,
    RutaFichero  NVARCHAR(512) NOT NULL,
    Descripcion  NVARCHAR(500) NULL,
    TamanioBytes BIGINT        NOT NULL DEFAULT 0,
    TipoMime     NVARCHAR(100) NULL,
    FechaSubida  DATETIME2     NOT NULL
);
GO
