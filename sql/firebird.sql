/* Schema e-Factura / e-Transport pentru Firebird 3 (baza de date cu setul de caractere UTF8). */

create table efactura_setari (
  client_id varchar(200),
  client_secret varchar(200),
  redirect_uri varchar(500),
  url_login varchar(500),
  url_api varchar(500),
  nr_zile integer
);

create table efactura_token (
  tip varchar(20) not null primary key,
  access_token varchar(4000),
  refresh_token varchar(4000),
  token_type varchar(50)
);

create table anaf_api_calls (
  uid varchar(32),
  functie varchar(200),
  data timestamp default current_timestamp
);

create table efactura (
  id_efactura bigint not null primary key,
  xml blob sub_type text,
  tip_raspuns varchar(50),
  text_raspuns blob sub_type text
);

create table efactura_validare (
  id_operatie bigint not null primary key,
  uid varchar(32),
  standard varchar(10),
  fara_validare boolean default false,
  xml blob sub_type binary,
  stare varchar(10)
);

create table efactura_atasament (
  sursa varchar(50) not null,
  sursa_id bigint not null,
  anaf_atasament blob sub_type binary,
  primary key (sursa, sursa_id)
);

create table etransport (
  id_etransport bigint not null primary key,
  tip_trimitere varchar(50),
  xml blob sub_type text,
  nr_incercari integer default 0,
  tip_raspuns varchar(50),
  text_raspuns blob sub_type text
);

set term ^ ;

create procedure pr_efactura_validare_set_stare (id_operatie bigint, stare varchar(10))
as
begin
  update efactura_validare set stare = :stare where id_operatie = :id_operatie;
end^

create procedure pr_efactura_set_atasament (sursa varchar(50), sursa_id bigint, atasament blob sub_type binary)
as
begin
  update or insert into efactura_atasament (sursa, sursa_id, anaf_atasament) values (:sursa, :sursa_id, :atasament) matching (sursa, sursa_id);
end^

create procedure pr_efactura_raspuns (id_efactura bigint, tip_raspuns varchar(50), text_raspuns blob sub_type text)
as
begin
  update efactura set tip_raspuns = :tip_raspuns, text_raspuns = :text_raspuns where id_efactura = :id_efactura;
end^

create procedure pr_etransport_raspuns (id_etransport bigint, tip_raspuns varchar(50), text_raspuns blob sub_type text)
as
begin
  update etransport set tip_raspuns = :tip_raspuns, text_raspuns = :text_raspuns where id_etransport = :id_etransport;
end^

set term ; ^

commit;
