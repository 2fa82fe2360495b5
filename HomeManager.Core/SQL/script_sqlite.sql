-- ================================================================
-- HomeManager - Estructura de la base de datos (SQLite)
-- Se ejecuta una sola vez, cuando la BD no tiene la tabla Tenant.
-- El proveedor separa las sentencias por punto y coma: no usar ese
-- caracter dentro de comentarios ni de textos.
-- Incluye ya las columnas y tablas de las migraciones incrementales.
-- ================================================================

-- Hogar (instancia)
CREATE TABLE IF NOT EXISTS Tenant (
    IdTenant          INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre            TEXT    NOT NULL,
    Email             TEXT    NULL,
    Plan              INTEGER NOT NULL DEFAULT 1,
    EstadoSuscripcion INTEGER NOT NULL DEFAULT 1,
    FechaInicioPlan   TEXT    NOT NULL,
    LimiteAmbitos     INTEGER NOT NULL DEFAULT 999,
    LimiteUsuarios    INTEGER NOT NULL DEFAULT 999,
    AlmacenamientoMB  INTEGER NOT NULL DEFAULT 999999,
    Activo            INTEGER NOT NULL DEFAULT 1,
    FechaCreacion     TEXT    NOT NULL
);

-- Miembros del hogar
CREATE TABLE IF NOT EXISTS Usuario (
    IdUsuario       INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant        INTEGER NOT NULL,
    Nombre          TEXT    NOT NULL,
    Email           TEXT    NOT NULL,
    PasswordHash    TEXT    NOT NULL,
    Rol             INTEGER NOT NULL DEFAULT 2,
    FechaNacimiento TEXT    NULL,
    RutaImagen      TEXT    NULL,
    Activo          INTEGER NOT NULL DEFAULT 1,
    FechaCreacion   TEXT    NOT NULL
);

-- Ambitos de gestion
CREATE TABLE IF NOT EXISTS Ambito (
    IdAmbito      INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant      INTEGER NOT NULL,
    Nombre        TEXT    NOT NULL,
    Descripcion   TEXT    NULL,
    Tipo          INTEGER NOT NULL DEFAULT 1,
    RutaImagen    TEXT    NULL,
    IdCreadoPor   INTEGER NOT NULL,
    IdPropietario INTEGER NOT NULL,
    Activo        INTEGER NOT NULL DEFAULT 1,
    FechaCreacion TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS UsuarioAmbito (
    IdUsuarioAmbito INTEGER PRIMARY KEY AUTOINCREMENT,
    IdUsuario       INTEGER NOT NULL,
    IdAmbito        INTEGER NOT NULL,
    NivelAcceso     INTEGER NOT NULL DEFAULT 1,
    FechaAlta       TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS Categoria (
    IdCategoria      INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant         INTEGER NOT NULL,
    IdAmbito         INTEGER NOT NULL,
    IdCategoriaPadre INTEGER NULL,
    Nombre           TEXT    NOT NULL,
    Descripcion      TEXT    NULL,
    Icono            TEXT    NULL,
    Color            TEXT    NULL,
    Tipo             INTEGER NOT NULL DEFAULT 1,
    Orden            INTEGER NOT NULL DEFAULT 0,
    Activo           INTEGER NOT NULL DEFAULT 1,
    FechaCreacion    TEXT    NOT NULL,
    EsSistema        INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Cuenta (
    IdCuenta              INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant              INTEGER NOT NULL,
    IdAmbito              INTEGER NOT NULL,
    Nombre                TEXT    NOT NULL,
    Tipo                  INTEGER NOT NULL DEFAULT 1,
    Entidad               TEXT    NULL,
    IBAN                  TEXT    NULL,
    UltimosDigitos        TEXT    NULL,
    SaldoInicial          REAL    NOT NULL DEFAULT 0,
    FechaSaldoInicial     TEXT    NOT NULL,
    LimiteCredito         REAL    NULL,
    DiaCierreCredito      INTEGER NULL,
    DiaPagoCredito        INTEGER NULL,
    Moneda                TEXT    NOT NULL DEFAULT 'EUR',
    Color                 TEXT    NULL,
    RutaImagen            TEXT    NULL,
    EsCripto              INTEGER NOT NULL DEFAULT 0,
    NumeroDecimales       INTEGER NOT NULL DEFAULT 2,
    Activo                INTEGER NOT NULL DEFAULT 1,
    FechaCreacion         TEXT    NOT NULL,
    IdCuentaVinculada     INTEGER NULL,
    PrecioReferencia      REAL    NULL,
    UmbralAlertaCredito   INTEGER NOT NULL DEFAULT 80,
    LimiteFraccionamiento REAL    NULL
);

CREATE TABLE IF NOT EXISTS CuentaUsuario (
    IdCuentaUsuario INTEGER PRIMARY KEY AUTOINCREMENT,
    IdCuenta        INTEGER NOT NULL,
    IdUsuario       INTEGER NOT NULL,
    EsPropietario   INTEGER NOT NULL DEFAULT 0,
    PuedeOperar     INTEGER NOT NULL DEFAULT 0,
    PuedeLeer       INTEGER NOT NULL DEFAULT 1,
    FechaAlta       TEXT    NOT NULL
);

-- Cierres de ciclo de tarjeta de credito (migracion 1.0.5)
CREATE TABLE IF NOT EXISTS CierreCredito (
    IdCierre             INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant             INTEGER NOT NULL,
    IdCuenta             INTEGER NOT NULL,
    FechaInicio          TEXT    NOT NULL,
    FechaCierre          TEXT    NOT NULL,
    FechaPago            TEXT    NULL,
    ImporteTotal         REAL    NOT NULL DEFAULT 0,
    Estado               INTEGER NOT NULL DEFAULT 0,
    IdMovimientoGenerado INTEGER NULL,
    FechaCreacion        TEXT    NOT NULL,
    FOREIGN KEY (IdTenant) REFERENCES Tenant(IdTenant),
    FOREIGN KEY (IdCuenta) REFERENCES Cuenta(IdCuenta)
);

CREATE TABLE IF NOT EXISTS Meta (
    IdMeta          INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant        INTEGER NOT NULL,
    IdAmbito        INTEGER NOT NULL,
    IdUsuario       INTEGER NOT NULL,
    Nombre          TEXT    NOT NULL,
    Descripcion     TEXT    NULL,
    ImporteObjetivo REAL    NOT NULL DEFAULT 0,
    ImporteActual   REAL    NOT NULL DEFAULT 0,
    FechaInicio     TEXT    NOT NULL,
    FechaObjetivo   TEXT    NULL,
    FechaConseguida TEXT    NULL,
    Estado          INTEGER NOT NULL DEFAULT 1,
    Color           TEXT    NULL,
    Icono           TEXT    NULL,
    RutaImagen      TEXT    NULL,
    Activo          INTEGER NOT NULL DEFAULT 1,
    FechaCreacion   TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS Movimiento (
    IdMovimiento            INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant                INTEGER NOT NULL,
    IdAmbito                INTEGER NOT NULL,
    IdCuenta                INTEGER NOT NULL,
    IdCategoria             INTEGER NOT NULL,
    IdUsuario               INTEGER NOT NULL,
    Tipo                    INTEGER NOT NULL,
    Importe                 REAL    NOT NULL DEFAULT 0,
    Descripcion             TEXT    NULL,
    Notas                   TEXT    NULL,
    MetodoPago              INTEGER NULL,
    Estado                  INTEGER NOT NULL DEFAULT 1,
    FechaPrevista           TEXT    NOT NULL,
    FechaConfirmacion       TEXT    NULL,
    Periodicidad            INTEGER NOT NULL DEFAULT 0,
    IdMovimientoPadre       INTEGER NULL,
    EsPlantilla             INTEGER NOT NULL DEFAULT 0,
    IntervaloDias           INTEGER NULL,
    DiaSemana               INTEGER NULL,
    DiaDelMes               INTEGER NULL,
    FechaFinRepeticion      TEXT    NULL,
    RutaDocumento           TEXT    NULL,
    IdMeta                  INTEGER NULL,
    FechaCreacion           TEXT    NOT NULL,
    IdCierre                INTEGER NULL,
    PospuestoSiguienteCiclo INTEGER NOT NULL DEFAULT 0,
    EsCuotaTarjeta          INTEGER NOT NULL DEFAULT 0,
    TotalCuotasTarjeta      INTEGER NULL,
    NumeroCuotaTarjeta      INTEGER NULL,
    IdMovimientoPeriodico   INTEGER NULL,
    IdFraccionamiento       INTEGER NULL
);

-- Vinculo entre los dos movimientos de un traspaso
CREATE TABLE IF NOT EXISTS TransferenciaInterna (
    IdTransferencia     INTEGER PRIMARY KEY AUTOINCREMENT,
    IdMovimientoOrigen  INTEGER NOT NULL,
    IdMovimientoDestino INTEGER NOT NULL,
    Notas               TEXT    NULL,
    FechaCreacion       TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS Alerta (
    IdAlerta           INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant           INTEGER NOT NULL,
    IdUsuario          INTEGER NOT NULL,
    IdAmbito           INTEGER NULL,
    Tipo               INTEGER NOT NULL,
    Titulo             TEXT    NOT NULL,
    Mensaje            TEXT    NULL,
    FechaAviso         TEXT    NOT NULL,
    Repeticion         INTEGER NOT NULL DEFAULT 0,
    IntervaloDias      INTEGER NULL,
    DiaSemana          INTEGER NULL,
    DiaDelMes          INTEGER NULL,
    FechaFinRepeticion TEXT    NULL,
    Leida              INTEGER NOT NULL DEFAULT 0,
    Activa             INTEGER NOT NULL DEFAULT 1,
    IdReferenciaFK     INTEGER NULL,
    TipoReferencia     TEXT    NULL,
    FechaCreacion      TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS LogActividad (
    IdLog             INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant          INTEGER NOT NULL,
    IdUsuario         INTEGER NOT NULL,
    IdAmbito          INTEGER NULL,
    Accion            INTEGER NOT NULL,
    EntidadAfectada   TEXT    NULL,
    IdEntidadAfectada INTEGER NULL,
    ValorAnterior     TEXT    NULL,
    ValorNuevo        TEXT    NULL,
    DireccionIP       TEXT    NULL,
    FechaAccion       TEXT    NOT NULL
);

-- Claves de configuracion: IdUsuario NULL es valor global del hogar
CREATE TABLE IF NOT EXISTS Configuracion (
    IdConfiguracion   INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant          INTEGER NOT NULL,
    IdUsuario         INTEGER NULL,
    Clave             TEXT    NOT NULL,
    Valor             TEXT    NULL,
    TipoDato          INTEGER NOT NULL DEFAULT 1,
    Descripcion       TEXT    NULL,
    EsEditable        INTEGER NOT NULL DEFAULT 1,
    FechaModificacion TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS Presupuesto (
    IdPresupuesto INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant      INTEGER NOT NULL,
    IdAmbito      INTEGER NOT NULL,
    IdCategoria   INTEGER NOT NULL,
    IdUsuario     INTEGER NOT NULL,
    Importe       REAL    NOT NULL DEFAULT 0,
    Periodo       INTEGER NOT NULL DEFAULT 1,
    Mes           INTEGER NOT NULL DEFAULT 0,
    Anio          INTEGER NOT NULL,
    Activo        INTEGER NOT NULL DEFAULT 1,
    FechaCreacion TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS Deuda (
    IdDeuda          INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant         INTEGER NOT NULL,
    IdAmbito         INTEGER NOT NULL,
    IdUsuario        INTEGER NOT NULL,
    Nombre           TEXT    NOT NULL,
    Descripcion      TEXT    NULL,
    Tipo             INTEGER NOT NULL,
    Direccion        INTEGER NOT NULL DEFAULT 1,
    ImporteTotal     REAL    NOT NULL DEFAULT 0,
    ImportePagado    REAL    NOT NULL DEFAULT 0,
    TipoInteres      REAL    NOT NULL DEFAULT 0,
    NumeroCuotas     INTEGER NULL,
    ImporteCuota     REAL    NULL,
    DiaPago          INTEGER NULL,
    FechaInicio      TEXT    NOT NULL,
    FechaVencimiento TEXT    NULL,
    FechaLiquidacion TEXT    NULL,
    Estado           INTEGER NOT NULL DEFAULT 1,
    Acreedor         TEXT    NULL,
    RutaDocumento    TEXT    NULL,
    Activo           INTEGER NOT NULL DEFAULT 1,
    FechaCreacion    TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS Garantia (
    IdGarantia                INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant                  INTEGER NOT NULL,
    IdAmbito                  INTEGER NOT NULL,
    IdUsuario                 INTEGER NOT NULL,
    Nombre                    TEXT    NOT NULL,
    Descripcion               TEXT    NULL,
    Marca                     TEXT    NULL,
    Modelo                    TEXT    NULL,
    NumeroSerie               TEXT    NULL,
    Tipo                      INTEGER NOT NULL,
    PrecioCompra              REAL    NULL,
    FechaCompra               TEXT    NOT NULL,
    FechaFinGarantia          TEXT    NOT NULL,
    FechaFinGarantiaExtendida TEXT    NULL,
    Tienda                    TEXT    NULL,
    Proveedor                 TEXT    NULL,
    Telefono                  TEXT    NULL,
    Email                     TEXT    NULL,
    Web                       TEXT    NULL,
    NumeroContrato            TEXT    NULL,
    RutaDocumento             TEXT    NULL,
    RutaImagen                TEXT    NULL,
    Activo                    INTEGER NOT NULL DEFAULT 1,
    FechaCreacion             TEXT    NOT NULL
);

-- Movimientos periodicos y su plan de pagos (migracion 1.0.6)
CREATE TABLE IF NOT EXISTS MovimientoPeriodico (
    IdPeriodico         INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant            INTEGER NOT NULL,
    IdAmbito            INTEGER NOT NULL,
    IdUsuario           INTEGER NOT NULL,
    Nombre              TEXT NOT NULL,
    Descripcion         TEXT NULL,
    IdCategoria         INTEGER NOT NULL,
    IdCuenta            INTEGER NOT NULL,
    TipoMovimiento      INTEGER NOT NULL DEFAULT 1,
    ImporteBase         REAL NOT NULL DEFAULT 0,
    TipoPeriodicidad    INTEGER NOT NULL DEFAULT 1,
    DiaDelMes           INTEGER NOT NULL DEFAULT 1,
    FechaInicio         TEXT NOT NULL,
    FechaFin            TEXT NULL,
    DiasAntelacionAviso INTEGER NOT NULL DEFAULT 7,
    Activo              INTEGER NOT NULL DEFAULT 1,
    FechaCreacion       TEXT NOT NULL,
    IdDeuda             INTEGER NULL
);

CREATE TABLE IF NOT EXISTS PlanPagoPeriodico (
    IdPlan      INTEGER PRIMARY KEY AUTOINCREMENT,
    IdPeriodico INTEGER NOT NULL,
    Mes         INTEGER NOT NULL,
    Dia         INTEGER NOT NULL DEFAULT 1,
    Importe     REAL NOT NULL DEFAULT 0
);

-- Pagos de deuda ligados a un movimiento
CREATE TABLE IF NOT EXISTS MovimientoDeuda (
    IdMovimientoDeuda INTEGER PRIMARY KEY AUTOINCREMENT,
    IdMovimiento      INTEGER NOT NULL,
    IdDeuda           INTEGER NOT NULL,
    ImporteAplicado   REAL NOT NULL DEFAULT 0,
    FechaCreacion     TEXT NOT NULL,
    CapitalAplicado   REAL NULL,
    FOREIGN KEY (IdMovimiento)
        REFERENCES Movimiento(IdMovimiento),
    FOREIGN KEY (IdDeuda)
        REFERENCES Deuda(IdDeuda)
);

-- Fraccionamientos de compras con tarjeta de credito (migracion 1.1.9)
CREATE TABLE IF NOT EXISTS FraccionamientoCredito (
    IdFraccionamiento  INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant           INTEGER NOT NULL DEFAULT 1,
    IdAmbito           INTEGER NOT NULL,
    IdCuenta           INTEGER NOT NULL,
    IdMovimientoOrigen INTEGER NULL,
    IdCategoria        INTEGER NOT NULL,
    Descripcion        TEXT    NOT NULL,
    Notas              TEXT    NULL,
    ImporteTotal       REAL    NOT NULL,
    NumCuotas          INTEGER NOT NULL,
    TasaInteresAnual   REAL    NOT NULL DEFAULT 0,
    ImporteCuota       REAL    NOT NULL,
    FechaPrimeraCuota  TEXT    NOT NULL,
    CuotasPagadas      INTEGER NOT NULL DEFAULT 0,
    ModoCuota          INTEGER NOT NULL DEFAULT 1,
    EsPromocion        INTEGER NOT NULL DEFAULT 0,
    FechaFinPromocion  TEXT    NULL,
    Estado             INTEGER NOT NULL DEFAULT 1,
    Activo             INTEGER NOT NULL DEFAULT 1,
    FechaCreacion      TEXT    NOT NULL
);

-- Cuadro de cuotas de una deuda (migracion 1.1.10)
CREATE TABLE IF NOT EXISTS CuotaDeuda (
    IdCuotaDeuda      INTEGER PRIMARY KEY AUTOINCREMENT,
    IdDeuda           INTEGER NOT NULL,
    NumeroCuota       INTEGER NOT NULL,
    FechaVencimiento  TEXT    NOT NULL,
    ImporteCapital    REAL    NOT NULL DEFAULT 0,
    ImporteInteres    REAL    NOT NULL DEFAULT 0,
    ImporteTotal      REAL    NOT NULL DEFAULT 0,
    Estado            INTEGER NOT NULL DEFAULT 0,
    IdMovimientoDeuda INTEGER NULL,
    FechaCreacion     TEXT    NOT NULL,
    FOREIGN KEY (IdDeuda)           REFERENCES Deuda(IdDeuda),
    FOREIGN KEY (IdMovimientoDeuda) REFERENCES MovimientoDeuda(IdMovimientoDeuda)
);

-- Documentos adjuntos (migracion 1.1.4)
CREATE TABLE IF NOT EXISTS Documento (
    IdDocumento  INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTenant     INTEGER NOT NULL DEFAULT 1,
    IdMovimiento INTEGER NULL,
    IdDeuda      INTEGER NULL,
    IdGarantia   INTEGER NULL,
    IdPeriodico  INTEGER NULL,
    Nombre       TEXT    NOT NULL,
    RutaFichero  TEXT    NOT NULL,
    Descripcion  TEXT    NULL,
    TamanioBytes INTEGER NOT NULL DEFAULT 0,
    TipoMime     TEXT    NULL,
    FechaSubida  TEXT    NOT NULL
);
