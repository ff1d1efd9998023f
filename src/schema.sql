-- Esquema T-SQL de la base de Telsalix que usa la API (las tablas las mantiene el programa de escritorio;
-- acá está lo que leen y escriben los servicios de src/, para una base nueva de desarrollo y pruebas).

CREATE TABLE config (
    empresa nvarchar(100),
    iva_condicion nvarchar(2),
    cuit nvarchar(13),
    domicilio nvarchar(100)
);
INSERT INTO config (empresa, iva_condicion) VALUES ('Telsalix', 'RI');

CREATE TABLE config_web (
    catalogo_publico bit,
    push_vapid_publica nvarchar(200),
    push_vapid_privada nvarchar(200),
    permite_clientes bit,
    login_habilitado bit,
    permite_vendedores bit
);
INSERT INTO config_web (catalogo_publico) VALUES (1);

CREATE TABLE sesiones_web (
    id int IDENTITY(1,1) PRIMARY KEY,
    token nvarchar(64) NOT NULL,
    tipo nvarchar(10),
    codigo nvarchar(20),
    id_cliente int,
    creada datetime,
    vence datetime,
    ultimo_uso datetime,
    revocada bit
);

CREATE TABLE web_log (
    id int IDENTITY(1,1) PRIMARY KEY,
    fecha datetime,
    tipo nvarchar(10),
    codigo nvarchar(20),
    ip nvarchar(45),
    red nvarchar(10),
    metodo nvarchar(10),
    ruta nvarchar(300),
    navegador nvarchar(200)
);

CREATE TABLE familias (
    codigo int PRIMARY KEY,
    descrip nvarchar(60)
);

CREATE TABLE rubros (
    codigo int PRIMARY KEY,
    descrip nvarchar(60),
    familia int
);

CREATE TABLE marcas (
    id int PRIMARY KEY,
    descrip nvarchar(60)
);

CREATE TABLE proveedores (
    codigo int PRIMARY KEY,
    descrip nvarchar(100),
    documento nvarchar(20),
    activado bit
);

CREATE TABLE productos (
    codigo int PRIMARY KEY,
    descrip nvarchar(100),
    descrip_web nvarchar(max),
    rubro int,
    marca int,
    proveedoractivo int,
    codbar nvarchar(30),
    nivel int,
    no_web bit,
    ocultoenventas bit,
    oculto bit,
    destacado bit
);

CREATE TABLE partidas (
    producto int PRIMARY KEY,
    lista0 decimal(15,2),
    lista1 decimal(15,2),
    lista2 decimal(15,2),
    lista3 decimal(15,2),
    lista4 decimal(15,2),
    lista5 decimal(15,2),
    lista6 decimal(15,2),
    lista7 decimal(15,2),
    lista8 decimal(15,2),
    lista9 decimal(15,2),
    lista10 decimal(15,2),
    lista11 decimal(15,2),
    lista12 decimal(15,2),
    lista13 decimal(15,2),
    lista14 decimal(15,2),
    lista15 decimal(15,2),
    lista16 decimal(15,2),
    lista17 decimal(15,2),
    lista18 decimal(15,2),
    lista19 decimal(15,2),
    lista20 decimal(15,2),
    lista21 decimal(15,2),
    lista22 decimal(15,2),
    lista23 decimal(15,2),
    lista24 decimal(15,2),
    lista25 decimal(15,2),
    lista26 decimal(15,2),
    lista27 decimal(15,2),
    lista28 decimal(15,2),
    lista29 decimal(15,2),
    lista30 decimal(15,2),
    lista31 decimal(15,2),
    lista32 decimal(15,2),
    lista33 decimal(15,2),
    lista34 decimal(15,2),
    lista35 decimal(15,2),
    lista36 decimal(15,2),
    lista37 decimal(15,2),
    lista38 decimal(15,2),
    lista39 decimal(15,2),
    lista40 decimal(15,2),
    lista41 decimal(15,2),
    lista42 decimal(15,2),
    lista43 decimal(15,2),
    lista44 decimal(15,2),
    lista45 decimal(15,2),
    lista46 decimal(15,2),
    lista47 decimal(15,2),
    lista48 decimal(15,2),
    lista49 decimal(15,2),
    lista50 decimal(15,2),
    lista51 decimal(15,2),
    lista52 decimal(15,2),
    lista53 decimal(15,2),
    lista54 decimal(15,2),
    lista55 decimal(15,2),
    lista56 decimal(15,2),
    lista57 decimal(15,2),
    lista58 decimal(15,2),
    lista59 decimal(15,2),
    lista60 decimal(15,2),
    lista61 decimal(15,2),
    lista62 decimal(15,2),
    lista63 decimal(15,2),
    lista64 decimal(15,2),
    lista65 decimal(15,2),
    lista66 decimal(15,2),
    lista67 decimal(15,2),
    lista68 decimal(15,2),
    lista69 decimal(15,2),
    lista70 decimal(15,2),
    lista71 decimal(15,2),
    lista72 decimal(15,2),
    lista73 decimal(15,2),
    lista74 decimal(15,2),
    lista75 decimal(15,2),
    lista76 decimal(15,2),
    lista77 decimal(15,2),
    lista78 decimal(15,2),
    lista79 decimal(15,2),
    lista80 decimal(15,2),
    lista81 decimal(15,2),
    lista82 decimal(15,2),
    lista83 decimal(15,2),
    lista84 decimal(15,2),
    lista85 decimal(15,2),
    lista86 decimal(15,2),
    lista87 decimal(15,2),
    lista88 decimal(15,2),
    lista89 decimal(15,2),
    lista90 decimal(15,2),
    lista91 decimal(15,2),
    lista92 decimal(15,2),
    lista93 decimal(15,2),
    lista94 decimal(15,2),
    lista95 decimal(15,2),
    lista96 decimal(15,2),
    lista97 decimal(15,2),
    lista98 decimal(15,2),
    lista99 decimal(15,2),
    costo decimal(15,2),
    iva decimal(9,2),
    impuestosmonto decimal(15,2),
    cambio decimal(15,4),
    sindescuentos bit
);

CREATE TABLE prodimages_url (
    producto int,
    imagen nvarchar(300),
    orden int
);

CREATE TABLE finan_planes (
    id int IDENTITY(1,1) PRIMARY KEY,
    producto int,
    descrip nvarchar(100),
    cuotas int,
    recargo decimal(9,2),
    activado bit,
    borrado bit
);

CREATE TABLE producto_escalas (
    producto int,
    lista int,
    escalon int,
    cantidad decimal(15,2),
    descuento decimal(9,4),
    precio_final decimal(15,2)
);

CREATE TABLE stock (
    producto int,
    deposito int,
    stock decimal(15,2)
);

CREATE TABLE combo_items (
    combo int,
    producto int,
    cantidad decimal(15,2),
    orden int
);

CREATE TABLE promociones (
    id int PRIMARY KEY,
    tipo nvarchar(1),
    prioridad int,
    porcentaje decimal(9,2),
    lleva decimal(9,2),
    paga decimal(9,2),
    acumula_auto bit,
    acumula_manual bit,
    web_texto nvarchar(50),
    web_color nvarchar(20),
    activo bit,
    lista int,
    desde datetime,
    hasta datetime
);

CREATE TABLE promociones_items (
    promocion int,
    nivel nvarchar(1),
    codigo int,
    excluye bit
);

CREATE TABLE prodvideos (
    producto int,
    video_id nvarchar(50),
    orden int
);

CREATE TABLE atributos (
    id int PRIMARY KEY,
    descrip nvarchar(60),
    unidad nvarchar(20)
);

CREATE TABLE variantes_grupos (
    id int PRIMARY KEY,
    descrip nvarchar(60),
    agrupado_web bit,
    escala_grupo bit
);

CREATE TABLE variantes_grupos_atributos (
    grupo int,
    atributo int,
    orden int,
    antecede nvarchar(20)
);

CREATE TABLE variantes_productos (
    grupo int,
    producto int,
    atributo int,
    valor nvarchar(60)
);

CREATE TABLE producto_metodos_entrega (
    producto int,
    metodo int
);

CREATE TABLE usuarios (
    codigo int PRIMARY KEY,
    nombre nvarchar(50),
    password_web nvarchar(50),
    permiso_web bit,
    opcion22 bit,
    edita_precio bit,
    linea_manual bit,
    emite bit,
    servicio_tecnico bit,
    logistica bit,
    activado bit
);

CREATE TABLE vendedores (
    codigo nvarchar(20) PRIMARY KEY,
    descrip nvarchar(100),
    password_web nvarchar(50),
    cobra_todos bit,
    edita_precio bit,
    linea_manual bit,
    emite bit,
    servicio_tecnico bit,
    logistica bit,
    activado bit
);

CREATE TABLE listas (
    codigo int PRIMARY KEY,
    descrip nvarchar(50)
);

CREATE TABLE clientes (
    id int IDENTITY(1,1),
    codigo nvarchar(20) PRIMARY KEY,
    descrip nvarchar(100),
    documento nvarchar(20),
    iva_condicion nvarchar(2),
    domicilio nvarchar(100),
    email nvarchar(100),
    precelular nvarchar(10),
    celular nvarchar(20),
    password_web nvarchar(50),
    lista int,
    nivel int,
    vendedor nvarchar(20),
    activado bit
);

CREATE TABLE reset_tokens (
    id int IDENTITY(1,1) PRIMARY KEY,
    email nvarchar(100),
    token nvarchar(64),
    vence datetime,
    usado bit
);

CREATE TABLE cliensaldos (
    codigo nvarchar(20) PRIMARY KEY,
    facturado decimal(15,2),
    saldo decimal(15,2)
);

CREATE TABLE provesaldos (
    codigo int PRIMARY KEY,
    saldoant decimal(15,2),
    fechasaldoant datetime,
    saldo decimal(15,2)
);

CREATE TABLE tipos_comprobante (
    ncom int PRIMARY KEY,
    descrip nvarchar(50),
    web bit
);
INSERT INTO tipos_comprobante (ncom, descrip, web) VALUES
    (1, 'Factura', 1), (2, 'Nota de débito', 1), (3, 'Nota de crédito', 1), (4, 'Presupuesto', 1), (8, 'Recibo', 1);

CREATE TABLE medios_pago (
    id int PRIMARY KEY,
    descrip nvarchar(50),
    digital bit
);

CREATE TABLE tarjetas (
    id int PRIMARY KEY,
    descrip nvarchar(50)
);

CREATE TABLE bancos (
    id int PRIMARY KEY,
    descrip nvarchar(50)
);

CREATE TABLE facturas (
    id int IDENTITY(1,1) PRIMARY KEY,
    ncom int,
    letra nvarchar(1),
    pventa int,
    numero int,
    fecha datetime,
    cliente nvarchar(20),
    vendedor nvarchar(20),
    usuario int,
    descuento decimal(9,2),
    neto decimal(15,2),
    iva decimal(15,2),
    total decimal(15,2),
    debe decimal(15,2),
    pendiente bit,
    concepto int,
    moneda nvarchar(3),
    cambio decimal(15,4),
    transporte int,
    bultos int,
    cae nvarchar(14),
    cae_vence datetime,
    nfiscal nvarchar(20)
);

CREATE TABLE facturas_items (
    id int IDENTITY(1,1) PRIMARY KEY,
    factura int,
    producto int,
    descrip nvarchar(100),
    cantidad decimal(15,2),
    precio decimal(15,2),
    descuento decimal(9,2),
    descuento_cantidad decimal(15,2),
    iva decimal(9,2),
    importe decimal(15,2),
    unidad nvarchar(10),
    deposito int,
    costo decimal(15,2)
);

CREATE TABLE facturas_iva (
    factura int,
    tasa decimal(9,2),
    neto decimal(15,2),
    iva decimal(15,2)
);

CREATE TABLE facturas_pagos (
    id int IDENTITY(1,1) PRIMARY KEY,
    factura int,
    medio int,
    elemento nvarchar(50),
    detalle nvarchar(100),
    talon nvarchar(30),
    monto decimal(15,2),
    fecha nvarchar(20),
    monto_base decimal(15,2),
    plan_id int,
    producto int
);

CREATE TABLE facturas_asociados (
    factura int,
    tipo nvarchar(10),
    comprobante int,
    fecha nvarchar(20),
    pdv nvarchar(10),
    numero nvarchar(20),
    cuit nvarchar(20),
    id_fac int
);

CREATE TABLE cheques (
    id int IDENTITY(1,1) PRIMARY KEY,
    banco int,
    talon nvarchar(30),
    caja int,
    movimiento int,
    detalle nvarchar(100)
);

CREATE TABLE afip_tickets (
    servicio nvarchar(50) PRIMARY KEY,
    token nvarchar(max),
    sign nvarchar(max),
    hasta datetime
);

CREATE TABLE pdfs_compartidos (
    token nvarchar(32) PRIMARY KEY,
    pdf varbinary(max),
    quien nvarchar(50),
    fecha datetime,
    ncom int,
    factura int,
    cliente nvarchar(20),
    numero nvarchar(30)
);

CREATE TABLE compras (
    id int IDENTITY(1,1) PRIMARY KEY,
    proveedor int,
    fecha datetime,
    ncom int,
    total decimal(15,2)
);

CREATE TABLE sucursales (
    id int PRIMARY KEY,
    descrip nvarchar(100),
    domicilio nvarchar(100),
    telefono nvarchar(30)
);
