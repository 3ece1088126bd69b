-- Schema e-Factura pentru PostgreSQL (e-Transport se serveste doar pe Firebird).

create table efactura_setari (
  client_id text,
  client_secret text,
  redirect_uri text,
  url_login text,
  url_api text,
  nr_zile integer
);

create table efactura_token (
  tip text not null primary key,
  access_token text,
  refresh_token text,
  token_type text
);

create table anaf_api_calls (
  uid text,
  functie text,
  data timestamp default now()
);

create table efactura (
  id_efactura bigint not null primary key,
  xml text,
  tip_raspuns text,
  text_raspuns text
);

create table efactura_validare (
  id_operatie bigint not null primary key,
  uid text,
  standard text,
  fara_validare boolean default false,
  xml bytea,
  stare text
);

-- anaf_atasament: PDF-ul in Base64
create table efactura_atasament (
  sursa text not null,
  sursa_id bigint not null,
  anaf_atasament text,
  primary key (sursa, sursa_id)
);

create function pr_efactura_validare_set_stare(p_id_operatie bigint, p_stare text) returns void language sql as $$
  update efactura_validare set stare = p_stare where id_operatie = p_id_operatie;
$$;

create function pr_efactura_set_atasament(p_sursa text, p_sursa_id bigint, p_atasament text) returns void language sql as $$
  insert into efactura_atasament (sursa, sursa_id, anaf_atasament) values (p_sursa, p_sursa_id, p_atasament)
  on conflict (sursa, sursa_id) do update set anaf_atasament = excluded.anaf_atasament;
$$;

create function pr_efactura_raspuns(p_id_efactura bigint, p_tip_raspuns text, p_text_raspuns text) returns void language sql as $$
  update efactura set tip_raspuns = p_tip_raspuns, text_raspuns = p_text_raspuns where id_efactura = p_id_efactura;
$$;
