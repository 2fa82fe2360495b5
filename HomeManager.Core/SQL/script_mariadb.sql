-- ================================================================
-- HomeManager - Estructura de la base de datos (MariaDB / MySQL)
-- Se ejecuta una sola vez, cuando la BD no tiene la tabla Tenant.
-- El proveedor separa las sentencias por punto y coma: no usar ese
-- caracter dentro de comentarios ni de textos.
-- Incluye ya las columnas y tablas de las migraciones incrementales.
-- ================================================================

-- Hogar (instancia)
CREATE TABLE IF NOT EXISTS Tenant (
    IdTenant          INT          NOT NULL AUTO_INCREMENT,
    Nombre            VARCHAR(200) NOT NULL,
    Email             VARCHAR(255) NULL,
    Plan              INT          NOT NULL DEFAULT 1,
    EstadoSuscripcion INT          NOT NULL DEFAULT 1,
    FechaInicioPlan   DATE         NOT NULL,
    LimiteAmbitos     INT          NOT NULL DEFAULT 999,
    LimiteUsuarios    INT          NOT NULL DEFAULT 999,
    AlmacenamientoMB  INT          NOT NULL DEFAULT 999999,
    Activo            TINYINT(1)   NOT NULL DEFAULT 1,
    FechaCreacion     DATETIME     NOT NULL,
    PRIMARY KEY (IdTenant)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Miembros del hogar
CREATE TABLE IF NOT EXISTS Usuario (
    IdUsuario       INT          NOT NULL AUTO_INCREMENT,
    IdTenant        INT          NOT NULL,
    Nombre          VARCHAR(200) NOT NULL,
    Email           VARCHAR(255) NOT NULL,
    PasswordHash    VARCHAR(255) NOT NULL,
    Rol             INT          NOT NULL DEFAULT 2,
    FechaNacimiento DATE         NULL,
    RutaImagen      VARCHAR(512) NULL,
    Activo          TINYINT(1)   NOT NULL DEFAULT 1,
    FechaCreacion   DATETIME     NOT NULL,
    PRIMARY KEY (IdUsuario)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Ambitos de gestion
CREATE TABLE IF NOT EXISTS Ambito (
    IdAmbito      INT          NOT NULL AUTO_INCREMENT,
    IdTenant      INT          NOT NULL,
    Nombre        VARCHAR(200) NOT NULL,
    Descripcion   VARCHAR(500) NULL,
    Tipo          INT          NOT NULL DEFAULT 1,
    RutaImagen    VARCHAR(512) NULL,
    IdCreadoPor   INT          NOT NULL,
    IdPropietario INT          NOT NULL,
    Activo        TINYINT(1)   NOT NULL DEFAULT 1,
    FechaCreacion DATETIME     NOT NULL,
    PRIMARY KEY (IdAmbito)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS UsuarioAmbito (
    IdUsuarioAmbito INT      NOT NULL AUTO_INCREMENT,
    IdUsuario       INT      NOT NULL,
    IdAmbito        INT      NOT NULL,
    NivelAcceso     INT      NOT NULL DEFAULT 1,
    FechaAlta       DATETIME NOT NULL,
    PRIMARY KEY (IdUsuarioAmbito)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Categoria (
    IdCategoria      INT          NOT NULL AUTO_INCREMENT,
    IdTenant         INT          NOT NULL,
    IdAmbito         INT          NOT NULL,
    IdCategoriaPadre INT          NULL,
    Nombre           VARCHAR(200) NOT NULL,
    Descripcion      VARCHAR(500) NULL,
    Icono            VARCHAR(50)  NULL,
    Color            VARCHAR(20)  NULL,
    Tipo             INT          NOT NULL DEFAULT 1,
    Orden            INT          NOT NULL DEFAULT 0,
    Activo           TINYINT(1)   NOT NULL DEFAULT 1,
    FechaCreacion    DATETIME     NOT NULL,
    EsSistema        INT          NOT NULL DEFAULT 0,
    PRIMARY KEY (IdCategoria)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Cuenta (
    IdCuenta              INT           NOT NULL AUTO_INCREMENT,
    IdTenant              INT           NOT NULL,
    IdAmbito              INT           NOT NULL,
    Nombre                VARCHAR(200)  NOT NULL,
    Tipo                  INT           NOT NULL DEFAULT 1,
    Entidad               VARCHAR(200)  NULL,
    IBAN                  VARCHAR(50)   NULL,
    UltimosDigitos        VARCHAR(10)   NULL,
    SaldoInicial          DECIMAL(18,8) NOT NULL DEFAULT 0,
    FechaSaldoInicial     DATE          NOT NULL,
    LimiteCredito         DECIMAL(18,2) NULL,
    DiaCierreCredito      INT           NULL,
    DiaPagoCredito        INT           NULL,
    Moneda                VARCHAR(10)   NOT NULL DEFAULT 'EUR',
    Color                 VARCHAR(20)   NULL,
    RutaImagen            VARCHAR(512)  NULL,
    EsCripto              TINYINT(1)    NOT NULL DEFAULT 0,
    NumeroDecimales       INT           NOT NULL DEFAULT 2,
    Activo                TINYINT(1)    NOT NULL DEFAULT 1,
    FechaCreacion         DATETIME      NOT NULL,
    IdCuentaVinculada     INT           NULL,
    PrecioReferencia      DECIMAL(18,8) NULL,
    UmbralAlertaCredito   INT           NOT NULL DEFAULT 80,
    LimiteFraccionamiento DECIMAL(18,2) NULL,
    PRIMARY KEY (IdCuenta)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS CuentaUsuario (
    IdCuentaUsuario INT        NOT NULL AUTO_INCREMENT,
    IdCuenta        INT        NOT NULL,
    IdUsuario       INT        NOT NULL,
    EsPropietario   TINYINT(1) NOT NULL DEFAULT 0,
    PuedeOperar     TINYINT(1) NOT NULL DEFAULT 0,
    PuedeLeer       TINYINT(1) NOT NULL DEFAULT 1,
    FechaAlta       DATETIME   NOT NULL,
    PRIMARY KEY (IdCuentaUsuario)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Cierres de ciclo de tarjeta de credito (migracion 1.0.5)
CREATE TABLE IF NOT EXISTS CierreCredito (
    IdCierre             INT           NOT NULL AUTO_INCREMENT,
    IdTenant             INT           NOT NULL,
    IdCuenta             INT           NOT NULL,
    FechaInicio          DATE          NOT NULL,
    FechaCierre          DATE          NOT NULL,
    FechaPago            DATE          NULL,
    ImporteTotal         DECIMAL(12,2) NOT NULL DEFAULT 0,
    Estado               TINYINT       NOT NULL DEFAULT 0,
    IdMovimientoGenerado INT           NULL,
    FechaCreacion        DATETIME      NOT NULL,
    PRIMARY KEY (IdCierre),
    FOREIGN KEY (IdTenant) REFERENCES Tenant(IdTenant),
    FOREIGN KEY (IdCuenta) REFERENCES Cuenta(IdCuenta)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Meta (
    IdMeta          INT           NOT NULL AUTO_INCREMENT,
    IdTenant        INT           NOT NULL,
    IdAmbito        INT           NOT NULL,
    IdUsuario       INT           NOT NULL,
    Nombre          VARCHAR(200)  NOT NULL,
    Descripcion     VARCHAR(500)  NULL,
    ImporteObjetivo DECIMAL(18,2) NOT NULL DEFAULT 0,
    ImporteActual   DECIMAL(18,2) NOT NULL DEFAULT 0,
    FechaInicio     DATE          NOT NULL,
    FechaObjetivo   DATE          NULL,
    FechaConseguida DATE          NULL,
    Estado          INT           NOT NULL DEFAULT 1,
    Color           VARCHAR(20)   NULL,
    Icono           VARCHAR(50)   NULL,
    RutaImagen      VARCHAR(512)  NULL,
    Activo          TINYINT(1)    NOT NULL DEFAULT 1,
    FechaCreacion   DATETIME      NOT NULL,
    PRIMARY KEY (IdMeta)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Movimiento (
    IdMovimiento            INT           NOT NULL AUTO_INCREMENT,
    IdTenant                INT           NOT NULL,
    IdAmbito                INT           NOT NULL,
    IdCuenta                INT           NOT NULL,
    IdCategoria             INT           NOT NULL,
    IdUsuario               INT           NOT NULL,
    Tipo                    INT           NOT NULL,
    Importe                 DECIMAL(18,8) NOT NULL DEFAULT 0,
    Descripcion             VARCHAR(500)  NULL,
    Notas                   TEXT          NULL,
    MetodoPago              INT           NULL,
    Estado                  INT           NOT NULL DEFAULT 1,
    FechaPrevista           DATE          NOT NULL,
    FechaConfirmacion       DATETIME      NULL,
    Periodicidad            INT           NOT NULL DEFAULT 0,
    IdMovimientoPadre       INT           NULL,
    EsPlantilla             TINYINT(1)    NOT NULL DEFAULT 0,
    IntervaloDias           INT           NULL,
    DiaSemana               INT           NULL,
    DiaDelMes               INT           NULL,
    FechaFinRepeticion      DATE          NULL,
    RutaDocumento           VARCHAR(512)  NULL,
    IdMeta                  INT           NULL,
    FechaCreacion           DATETIME      NOT NULL,
    IdCierre                INT           NULL,
    PospuestoSiguienteCiclo TINYINT(1)    NOT NULL DEFAULT 0,
    EsCuotaTarjeta          TINYINT(1)    NOT NULL DEFAULT 0,
    TotalCuotasTarjeta      INT           NULL,
    NumeroCuotaTarjeta      INT           NULL,
    IdMovimientoPeriodico   INT           NULL,
    IdFraccionamiento       INT           NULL,
    PRIMARY KEY (IdMovimiento)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Vinculo entre los dos movimientos de un traspaso
CREATE TABLE IF NOT EXISTS TransferenciaInterna (
    IdTransferencia     INT      NOT NULL AUTO_INCREMENT,
    IdMovimientoOrigen  INT      NOT NULL,
    IdMovimientoDestino INT      NOT NULL,
    Notas               TEXT     NULL,
    FechaCreacion       DATETIME NOT NULL,
    PRIMARY KEY (IdTransferencia)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Alerta (
    IdAlerta           INT          NOT NULL AUTO_INCREMENT,
    IdTenant           INT          NOT NULL,
    IdUsuario          INT          NOT NULL,
    IdAmbito           INT          NULL,
    Tipo               INT          NOT NULL,
    Titulo             VARCHAR(255) NOT NULL,
    Mensaje            TEXT         NULL,
    FechaAviso         DATETIME     NOT NULL,
    Repeticion         INT          NOT NULL DEFAULT 0,
    IntervaloDias      INT          NULL,
    DiaSemana          INT          NULL,
    DiaDelMes          INT          NULL,
    FechaFinRepeticion DATE         NULL,
    Leida              TINYINT(1)   NOT NULL DEFAULT 0,
    Activa             TINYINT(1)   NOT NULL DEFAULT 1,
    IdReferenciaFK     INT          NULL,
    TipoReferencia     VARCHAR(50)  NULL,
    FechaCreacion      DATETIME     NOT NULL,
    PRIMARY KEY (IdAlerta)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS LogActividad (
    IdLog             INT          NOT NULL AUTO_INCREMENT,
    IdTenant          INT          NOT NULL,
    IdUsuario         INT          NOT NULL,
    IdAmbito          INT          NULL,
    Accion            INT          NOT NULL,
    EntidadAfectada   VARCHAR(100) NULL,
    IdEntidadAfectada INT          NULL,
    ValorAnterior     TEXT         NULL,
    ValorNuevo        TEXT         NULL,
    DireccionIP       VARCHAR(45)  NULL,
    FechaAccion       DATETIME     NOT NULL,
    PRIMARY KEY (IdLog)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Claves de configuracion: IdUsuario NULL es valor global del hogar
CREATE TABLE IF NOT EXISTS Configuracion (
    IdConfiguracion   INT          NOT NULL AUTO_INCREMENT,
    IdTenant          INT          NOT NULL,
    IdUsuario         INT          NULL,
    Clave             VARCHAR(100) NOT NULL,
    Valor             TEXT         NULL,
    TipoDato          INT          NOT NULL DEFAULT 1,
    Descripcion       VARCHAR(500) NULL,
    EsEditable        TINYINT(1)   NOT NULL DEFAULT 1,
    FechaModificacion DATETIME     NOT NULL,
    PRIMARY KEY (IdConfiguracion)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Presupuesto (
    IdPresupuesto INT           NOT NULL AUTO_INCREMENT,
    IdTenant      INT           NOT NULL,
    IdAmbito      INT           NOT NULL,
    IdCategoria   INT           NOT NULL,
    IdUsuario     INT           NOT NULL,
    Importe       DECIMAL(18,2) NOT NULL DEFAULT 0,
    Periodo       INT           NOT NULL DEFAULT 1,
    Mes           INT           NOT NULL DEFAULT 0,
    Anio          INT           NOT NULL,
    Activo        TINYINT(1)    NOT NULL DEFAULT 1,
    FechaCreacion DATETIME      NOT NULL,
    PRIMARY KEY (IdPresupuesto)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Deuda (
    IdDeuda          INT           NOT NULL AUTO_INCREMENT,
    IdTenant         INT           NOT NULL,
    IdAmbito         INT           NOT NULL,
    IdUsuario        INT           NOT NULL,
    Nombre           VARCHAR(200)  NOT NULL,
    Descripcion      VARCHAR(500)  NULL,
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
    Acreedor         VARCHAR(200)  NULL,
    RutaDocumento    VARCHAR(512)  NULL,
    Activo           TINYINT(1)    NOT NULL DEFAULT 1,
    FechaCreacion    DATETIME      NOT NULL,
    PRIMARY KEY (IdDeuda)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Garantia (
    IdGarantia                INT           NOT NULL AUTO_INCREMENT,
    IdTenant                  INT           NOT NULL,
    IdAmbito                  INT           NOT NULL,
    IdUsuario                 INT           NOT NULL,
    Nombre                    VARCHAR(200)  NOT NULL,
    Descripcion               VARCHAR(500)  NULL,
    Marca                     VARCHAR(100)  NULL,
    Modelo                    VARCHAR(100)  NULL,
    NumeroSerie               VARCHAR(100)  NULL,
    Tipo                      INT           NOT NULL,
    PrecioCompra              DECIMAL(18,2) NULL,
    FechaCompra               DATE          NOT NULL,
    FechaFinGarantia          DATE          NOT NULL,
    FechaFinGarantiaExtendida DATE          NULL,
    Tienda                    VARCHAR(200)  NULL,
    Proveedor                 VARCHAR(200)  NULL,
    Telefono                  VARCHAR(50)   NULL,
    Email                     VARCHAR(255)  NULL,
    Web                       VARCHAR(255)  NULL,
    NumeroContrato            VARCHAR(100)  NULL,
    RutaDocumento             VARCHAR(512)  NULL,
    RutaImagen                VARCHAR(512)  NULL,
    Activo                    TINYINT(1)    NOT NULL DEFAULT 1,
    FechaCreacion             DATETIME      NOT NULL,
    PRIMARY KEY (IdGarantia)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Movimientos periodicos y su plan de pagos (migracion 1.0.6)
CREATE TABLE IF NOT EXISTS MovimientoPeriodico (
    IdPeriodico         INT NOT NULL AUTO_INCREMENT,
    IdTenant            INT NOT NULL,
    IdAmbito            INT NOT NULL,
    IdUsuario           INT NOT NULL,
    Nombre              VARCHAR(200) NOT NULL,
    Descripcion         VARCHAR(500) NULL,
    IdCategoria         INT NOT NULL,
    IdCuenta            INT NOT NULL,
    TipoMovimiento      TINYINT NOT NULL DEFAULT 1,
    ImporteBase         DECIMAL(12,2) NOT NULL DEFAULT 0,
    TipoPeriodicidad    TINYINT NOT NULL DEFAULT 1,
    DiaDelMes           TINYINT NOT NULL DEFAULT 1,
    FechaInicio         DATE NOT NULL,
    FechaFin            DATE NULL,
    DiasAntelacionAviso INT NOT NULL DEFAULT 7,
    Activo              TINYINT(1) NOT NULL DEFAULT 1,
    FechaCreacion       DATETIME NOT NULL,
    IdDeuda             INT NULL,
    PRIMARY KEY (IdPeriodico)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS PlanPagoPeriodico (
    IdPlan      INT NOT NULL AUTO_INCREMENT,
    IdPeriodico INT NOT NULL,
    Mes         TINYINT NOT NULL,
    Dia         TINYINT NOT NULL DEFAULT 1,
    Importe     DECIMAL(12,2) NOT NULL DEFAULT 0,
    PRIMARY KEY (IdPlan)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Pagos de deuda ligados a un movimiento
CREATE TABLE IF NOT EXISTS MovimientoDeuda (
    IdMovimientoDeuda INT NOT NULL AUTO_INCREMENT,
    IdMovimiento      INT NOT NULL,
    IdDeuda           INT NOT NULL,
    ImporteAplicado   DECIMAL(18,2) NOT NULL DEFAULT 0,
    FechaCreacion     DATETIME NOT NULL,
    CapitalAplicado   DECIMAL(18,2) NULL,
    PRIMARY KEY (IdMovimientoDeuda),
    FOREIGN KEY (IdMovimiento)
        REFERENCES Movimiento(IdMovimiento),
    FOREIGN KEY (IdDeuda)
        REFERENCES Deuda(IdDeuda)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Fraccionamientos de compras con tarjeta de credito (migracion 1.1.9)
CREATE TABLE IF NOT EXISTS FraccionamientoCredito (
    IdFraccionamiento   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    IdTenant            INT          NOT NULL DEFAULT 1,
    IdAmbito            INT          NOT NULL,
    IdCuenta            INT          NOT NULL,
    IdMovimientoOrigen  INT          NULL,
    IdCategoria         INT          NOT NULL,
    Descripcion         VARCHAR(200) NOT NULL,
    Notas               TEXT         NULL,
    ImporteTotal        DECIMAL(18,4) NOT NULL,
    NumCuotas           INT          NOT NULL,
    TasaInteresAnual    DECIMAL(8,4) NOT NULL DEFAULT 0,
    ImporteCuota        DECIMAL(18,4) NOT NULL,
    FechaPrimeraCuota   DATE         NOT NULL,
    CuotasPagadas       INT          NOT NULL DEFAULT 0,
    ModoCuota           INT          NOT NULL DEFAULT 1,
    EsPromocion         TINYINT      NOT NULL DEFAULT 0,
    FechaFinPromocion   DATE         NULL,
    Estado              INT          NOT NULL DEFAULT 1,
    Activo              TINYINT      NOT NULL DEFAULT 1,
    FechaCreacion       DATETIME     NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Cuadro de cuotas de una deuda (migracion 1.1.10)
CREATE TABLE IF NOT EXISTS CuotaDeuda (
    IdCuotaDeuda      INT           NOT NULL AUTO_INCREMENT,
    IdDeuda           INT           NOT NULL,
    NumeroCuota       INT           NOT NULL,
    FechaVencimiento  DATE          NOT NULL,
    ImporteCapital    DECIMAL(18,2) NOT NULL DEFAULT 0,
    ImporteInteres    DECIMAL(18,2) NOT NULL DEFAULT 0,
    ImporteTotal      DECIMAL(18,2) NOT NULL DEFAULT 0,
    Estado            TINYINT       NOT NULL DEFAULT 0,
    IdMovimientoDeuda INT           NULL,
    FechaCreacion     DATETIME      NOT NULL,
    PRIMARY KEY (IdCuotaDeuda),
    FOREIGN KEY (IdDeuda)           REFERENCES Deuda(IdDeuda),
    FOREIGN KEY (IdMovimientoDeuda) REFERENCES MovimientoDeuda(IdMovimientoDeuda)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Documentos adjuntos (migracion 1.1.4)
CREATE TABLE IF NOT EXISTS Documento (
    IdDocumento  INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    IdTenant     INT          NOT NULL DEFAULT 1,
    IdMovimiento INT          NULL,
    IdDeuda      INT          NULL,
    IdGarantia   INT          NULL,
    IdPeriodico  INT          NULL,
    Nombre       VARCHAR(260) NOT NULL,
    RutaFichero  VARCHAR(512) NOT NULL,
    Descripcion  VARCHAR(500) NULL,
    TamanioBytes BIGINT       NOT NULL DEFAULT 0,
    TipoMime     VARCHAR(100) NULL,
    FechaSubida  DATETIME     NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
