-- The database of the PHARM barcode templates (PostgreSQL 15). A table is named by its entity, its
-- key column by the short name without underscores plus ID, a reference column by the reference.

create schema if not exists vclib;
create schema if not exists pharm;
create schema if not exists stor;

-- The entity registry: EntName is an entity's short name (RECIPE).
create table if not exists vclib.entities
(
  entitiesid uuid primary key,
  entname varchar(100) not null
);

create table if not exists pharm.barcode_template
(
  barcodetemplateid uuid primary key,
  entity uuid not null references vclib.entities,
  begindate timestamp not null,
  enddate timestamp,
  length int not null,
  version int not null
);

-- The fields of a template (BarcodeTemplateID) or of a parent field (BarcodeTemplateAttribute).
-- ValueType: 1 Int, 2 Long, 3 String.
create table if not exists pharm.barcode_template_attribute
(
  barcodetemplateattributeid uuid primary key,
  barcodetemplateid uuid references pharm.barcode_template,
  barcodetemplateattribute uuid references pharm.barcode_template_attribute,
  lexempathlink varchar(500),
  description varchar(250),
  valuetype smallint,
  "order" int,
  size int,
  name varchar(100),
  position int
);

create table if not exists pharm.additional_barcode_attribute
(
  additionalbarcodeattributeid uuid primary key,
  barcodetemplateattributeid uuid not null references pharm.barcode_template_attribute,
  lexem varchar(500),
  name varchar(100)
);

-- Given a null "Xml", returns in it the template with its fields as one XML value; null where no
-- template has the id.
create or replace procedure stor.sp_BarcodeTemplateLoad(id uuid, inout "Xml" xml)
language plpgsql
as $$
begin
  select xmlelement(name "BarcodeTemplate",
           xmlattributes(t.barcodetemplateid as "BarcodeTemplateID", e.entname as "Entity",
             t.begindate as "BeginDate", t.enddate as "EndDate", t.length as "Length", t.version as "Version"),
           (select xmlagg(xmlelement(name "BarcodeTemplateAttribute",
                      xmlattributes(a."order" as "Order", a.name as "Name", a.description as "Description",
                        a.valuetype as "ValueType", a.position as "Position", a.size as "Size",
                        a.lexempathlink as "LexemPathLink")) order by a."order")
              from pharm.barcode_template_attribute a
             where a.barcodetemplateid = t.barcodetemplateid))
    into "Xml"
    from pharm.barcode_template t
    join vclib.entities e on e.entitiesid = t.entity
   where t.barcodetemplateid = id;
end
$$;
