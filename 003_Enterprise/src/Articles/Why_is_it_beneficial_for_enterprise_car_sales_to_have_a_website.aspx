<%@ Page Title="Why is it beneficial for enterprise car sales to have a website" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Articles.Why_is_it_beneficial_for_enterprise_car_sales_to_have_a_website" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Why is it beneficial for enterprise car sales to have a website</h1>
</asp:Content>
